using System;
using System.IO;
using System.Linq;

namespace PrilaVia
{
    /// Verbose MSI log paths and the msiexec arguments that write them.
    internal static class MilelixMsiLogging
    {
        /// A new, unused path for one MSI log, in the first folder MilelixMsiReport copies logs
        /// from, so the report picks it up.
        internal static string CreateLogPath()
        {
            string folder = MilelixMsiReport.SourceFolders().First();
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "msi-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");
        }

        /// Install the package with progress shown, no restart, and a verbose log.
        internal static string InstallArguments(string installer, string logPath)
        {
            return "/i " + MilelixDeskUpdater.QuoteWindowsArgument(installer) + " /passive /norestart /L*V " + MilelixDeskUpdater.QuoteWindowsArgument(logPath);
        }
    }
}
