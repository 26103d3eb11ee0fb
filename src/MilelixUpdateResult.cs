using System.Collections.Generic;

namespace PrilaVia
{
    /// The outcome of one install run: success, the failed stage and reason, installer details, notes and the run log.
    internal sealed class MilelixUpdateResult
    {
        internal bool Success;
        internal string Message;
        internal string FailureStage;
        internal string FailureReason;
        internal string InstallError;
        internal bool InstallStarted;
        internal int InstallerExitCode;
        internal string MsiLogPath;
        internal string PackageChecks;
        internal string RescueNote;
        internal bool RestartRequired;
        internal string TopNotice;
        internal bool DirectInstall;
        internal string DataBackupDirectory;
        internal readonly List<string> LogLines = new List<string>();
        internal readonly List<string> Warnings = new List<string>();
        internal readonly List<string> Hints = new List<string>();
    }
}
