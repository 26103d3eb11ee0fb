using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// Stops the MilelixDesk services under the given roots for the install and puts their state back when disposed.
    internal sealed class MilelixDataServicePause : IDisposable
    {
        readonly List<string> roots;
        readonly Action<string> log;

        /// When true, Dispose leaves the paused services stopped instead of starting them again.
        internal bool PreserveStopped;
        /// Services whose previous state could not be put back, one line each.
        internal readonly List<string> RestoreFailures = new List<string>();

        internal MilelixDataServicePause(List<string> roots, Action<string> log)
        {
            this.roots = roots;
            this.log = log;
        }

        internal void Pause()
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }

        /// Throws when a MilelixDesk process is still running.
        internal static void RequireNoRunningMilelix()
        {
            throw new NotImplementedException();
        }
    }
}
