using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaVia
{
    /// Clears confirmed registry leftovers before a reinstall and says which installations still need an uninstall.
    internal static class MilelixReinstallCleanup
    {
        /// Returns the installations left to uninstall; lines go to result.LogLines.
        internal static List<MilelixInstallationInfo> Complete(IEnumerable<MilelixInstallationInfo> installations, RegistryCleanupScan scan, bool unattended, Func<RegistryCleanupScan, bool> confirm, Func<List<RegistryCleanupScan.Entry>, List<string>, int> execute, MilelixUpdateResult result)
        {
            List<MilelixInstallationInfo> left = (installations ?? Enumerable.Empty<MilelixInstallationInfo>()).ToList();
            result.LogLines.AddRange(scan.Notes);
            if (scan.Entries.Count == 0) { result.LogLines.Add("Registry cleanup: no leftovers"); return left; }
            // Unattended runs take the entries without asking; otherwise the user decides, and a
            // refusal leaves every installation to its normal uninstall.
            if (!unattended && !confirm(scan)) { result.LogLines.Add("Registry cleanup declined; " + scan.Entries.Count + " leftover(s) kept"); return left; }
            List<string> notes = new List<string>();
            int removed = execute(scan.Entries, notes);
            result.LogLines.AddRange(notes);
            result.LogLines.Add("Registry cleanup: removed " + removed + " of " + scan.Entries.Count);
            // The count does not say which entries went, so installations are dropped from the
            // uninstall list only when all of them did: a leftover has no uninstaller to run.
            if (removed == scan.Entries.Count)
            {
                left.RemoveAll(i => scan.Entries.Any(e => ReferenceEquals(e.Installation, i)));
            }
            return left;
        }
    }
}
