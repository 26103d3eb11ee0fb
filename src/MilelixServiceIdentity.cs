using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// The service's identity config files, and a backed-up identity waiting to be put back after an install.
    internal static class MilelixServiceIdentity
    {
        /// The marker file that names a pending service identity backup.
        internal static string PendingMarker
        {
            get { throw new NotImplementedException(); }
        }

        internal static bool Pending(string marker)
        {
            throw new NotImplementedException();
        }

        /// Puts the pending service identity back and retires the marker.
        internal static void Restore(string marker, Action<string> log)
        {
            throw new NotImplementedException();
        }

        /// The service config files that can hold the identity.
        internal static List<string> ServiceConfigFiles()
        {
            throw new NotImplementedException();
        }
    }
}
