using System;

namespace PrilaVia
{
    /// Verbose MSI log paths and the msiexec arguments that write them.
    internal static class MilelixMsiLogging
    {
        /// A new, unused path for one MSI log.
        internal static string CreateLogPath()
        {
            throw new NotImplementedException();
        }

        internal static string InstallArguments(string installer, string logPath)
        {
            throw new NotImplementedException();
        }
    }
}
