using System;
using System.IO;

namespace PrilaVia
{
    /// <summary>
    /// Puts back the DNS settings saved before the DNS step changed them.
    /// </summary>
    internal static class MilelixDnsRepair
    {
        /// <summary>Where the DNS step keeps the previous settings (a field, so tests can move it).</summary>
        internal static string BackupPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Milelix", "Unified", "DnsBackup.txt");

        /// <summary>True when a DNS backup file exists, so a restore can be offered.</summary>
        internal static bool HasBackup
        {
            // File.Exists answers false for a null path or an unreadable location.
            get { return File.Exists(BackupPath); }
        }

        internal static MaintenanceResult Restore()
        {
            throw new NotImplementedException();
        }
    }
}
