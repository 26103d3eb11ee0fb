using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// Clears confirmed registry leftovers before a reinstall and says which installations still need an uninstall.
    internal static class MilelixReinstallCleanup
    {
        /// Returns the installations left to uninstall; lines go to result.LogLines.
        internal static List<MilelixInstallationInfo> Complete(IEnumerable<MilelixInstallationInfo> installations, RegistryCleanupScan scan, bool unattended, Func<RegistryCleanupScan, bool> confirm, Func<List<RegistryCleanupScan.Entry>, List<string>, int> execute, MilelixUpdateResult result)
        {
            throw new NotImplementedException();
        }
    }
}
