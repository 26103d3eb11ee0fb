using System;
using System.Collections.Generic;

namespace PrilaVia
{
    // The diagnostic scan of this PC, plus the command runner and install lookups the other steps share.
    internal sealed class DiagnosticEngine
    {
        /// <summary>
        /// Repairs made earlier in this pass, announced to the next scan; null when none. The
        /// unified flow sets it before Scan and clears it afterwards.
        /// </summary>
        internal static List<string> RepairsBeforeScan;

        /// <summary>
        /// Runs every check; progress gets the percent (0..100), a status line and the finished
        /// row (null while a check is still running).
        /// </summary>
        internal DiagnosticRun Run(Action<int, string, DiagnosticResult> progress)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs a program hidden, waits at most timeoutMs and returns its exit code and output.
        /// </summary>
        internal static CommandResult RunCommand(string file, string args, int timeoutMs)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The installed copies of the app from the uninstall registry, matched strictly.
        /// </summary>
        internal static List<MilelixInstallationInfo> FindInstalledApplicationsStrict()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reinstall plan from the site's download link, used when the version server is not reachable.
        /// </summary>
        internal static MilelixUpdatePlan CreateManualReinstallPlan(bool fromSite)
        {
            throw new NotImplementedException();
        }
    }
}
