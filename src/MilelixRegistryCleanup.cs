using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// Finds and removes registry leftovers of old MilelixDesk installations.
    internal static class MilelixRegistryCleanup
    {
        internal static RegistryCleanupScan Scan(IEnumerable<MilelixInstallationInfo> installations, bool includeUnrelated)
        {
            throw new NotImplementedException();
        }

        /// Removes the entries, adding a line to notes for each; returns how many were removed.
        internal static int Execute(List<RegistryCleanupScan.Entry> entries, List<string> notes, bool dryRun)
        {
            throw new NotImplementedException();
        }
    }
}
