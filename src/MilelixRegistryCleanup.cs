using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaVia
{
    /// Finds and removes registry leftovers of old MilelixDesk installations.
    internal static class MilelixRegistryCleanup
    {
        internal static RegistryCleanupScan Scan(IEnumerable<MilelixInstallationInfo> installations, bool includeUnrelated)
        {
            RegistryCleanupScan scan = new RegistryCleanupScan();
            List<MilelixInstallationInfo> candidates = (installations ?? Enumerable.Empty<MilelixInstallationInfo>()).Where(i => i != null).ToList();
            // Unrelated entries: MilelixDesk Uninstall entries that none of the given installations names.
            List<MilelixInstallationInfo> unrelated = includeUnrelated ? DiagnosticEngine.FindInstalledApplicationsStrict().Where(u => !candidates.Any(c => SameKey(c, u))).ToList() : new List<MilelixInstallationInfo>();
            foreach (MilelixInstallationInfo installation in candidates.Concat(unrelated))
            {
                string reason = Leftover(installation, File.Exists, MilelixMsiRegistration.FolderHasApp);
                if (reason == null) continue;
                RegistryCleanupScan.Entry entry = UninstallEntry(installation);
                if (entry == null) continue;
                entry.Description = (installation.DisplayText ?? installation.RegistryKeyName) + ": " + reason;
                // An unrelated entry is removed on its own and leaves no installation behind it.
                entry.Installation = candidates.Contains(installation) ? installation : null;
                scan.Entries.Add(entry);
                scan.Notes.Add("Registry leftover: " + entry.Hive + "\\" + entry.Key + " (" + entry.View + "); " + reason);
            }
            return scan;
        }

        /// Why the installation's Uninstall entry is a leftover, or null when it is not: a Windows
        /// Installer product goes through msiexec instead; otherwise the entry is a leftover when
        /// its uninstaller is gone and its folder no longer holds the program.
        internal static string Leftover(MilelixInstallationInfo installation, Func<string, bool> fileExists, Func<string, bool> folderHasApp)
        {
            string command = installation.QuietUninstallString ?? installation.UninstallString;
            if (MilelixUpgradeFirst.Code(installation.ProductCode) != null || (command ?? "").IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            string arguments;
            string program = MilelixCleanInstall.ProgramOf(command, out arguments);
            // A bare program name is looked up through PATH when it runs: nothing to judge here.
            if (program != null && (!Path.IsPathRooted(program) || fileExists(program))) return null;
            if (!string.IsNullOrWhiteSpace(installation.InstallLocation) && folderHasApp(installation.InstallLocation.Trim().Trim('"'))) return null;
            return program == null ? "no uninstall command" : "uninstaller missing: " + program;
        }

        /// Removes the entries, adding a line to notes for each; returns how many were removed.
        internal static int Execute(List<RegistryCleanupScan.Entry> entries, List<string> notes, bool dryRun)
        {
            int removed = 0;
            NativeMsiRegistrationOps ops = new NativeMsiRegistrationOps(notes.Add);
            string backup = null;
            int number = 0;
            foreach (RegistryCleanupScan.Entry entry in entries)
            {
                number++;
                if (dryRun) { notes.Add("Would remove: " + entry.Hive + "\\" + entry.Key + " (" + entry.View + ")"); continue; }
                try
                {
                    // Each key is saved to a .reg file before it goes; one backup folder per call.
                    if (backup == null) { backup = MilelixDataFiles.NewPrivateFolder("RegistryCleanup"); }
                    ops.Backup(entry, Path.Combine(backup, number.ToString("00") + ".reg"));
                    ops.Delete(entry);
                    removed++;
                }
                catch (Exception ex) { notes.Add("Registry leftover not removed: " + entry.Hive + "\\" + entry.Key + " | " + ex.GetBaseException().Message); }
            }
            return removed;
        }

        /// The installation's own Uninstall key as a cleanup entry, null when it is not known.
        internal static RegistryCleanupScan.Entry UninstallEntry(MilelixInstallationInfo installation)
        {
            if (installation == null || string.IsNullOrWhiteSpace(installation.RegistryKeyName)) return null;
            string name = installation.RegistryKeyName.Trim().TrimEnd('\\').Split('\\').Last();
            RegistryCleanupScan.Entry entry = NativeMsiRegistrationOps.Entry(installation.RegistryHive ?? "HKEY_LOCAL_MACHINE", installation.RegistryView ?? "Default", UnifiedInstalled.UninstallKey + "\\" + name, "Uninstall " + name);
            entry.Installation = installation;
            return entry;
        }

        static bool SameKey(MilelixInstallationInfo a, MilelixInstallationInfo b)
        {
            RegistryCleanupScan.Entry x = UninstallEntry(a), y = UninstallEntry(b);
            return x != null && y != null && string.Equals(x.Key, y.Key, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Hive, y.Hive, StringComparison.OrdinalIgnoreCase) && string.Equals(x.View, y.View, StringComparison.OrdinalIgnoreCase);
        }
    }
}
