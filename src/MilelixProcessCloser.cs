using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// Closes running MilelixDesk processes before files are replaced.
    internal static class MilelixProcessCloser
    {
        /// Closes the running processes found by ops once confirm accepts them.
        internal static void EnsureClosed(NativeMilelixProcessOperations ops, Func<List<RunningMilelixProcess>, bool> confirm, Action<string> log)
        {
            throw new NotImplementedException();
        }

        /// Stops every remaining MilelixDesk process.
        internal static void StopAll(Action<string> log)
        {
            throw new NotImplementedException();
        }
    }
}
