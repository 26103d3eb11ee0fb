/*
 * Groups the side effects of one install behind an interface: read-only properties describe the
 * machine and file paths, and the methods cover preparing, fetching and inspecting the package,
 * removing the old copy, running the installer and tidying up.
 */
namespace PrilaVia
{
    /// The effects UnifiedInstall.Run asks for, stage by stage, during one install.
    internal interface IInstallSteps
    {
        bool HadPreviousInstall { get; }
        bool RemoveBeforeInstall { get; }
        string InstallerPath { get; }
        string LogPath { get; }
        void Log(string text);
        void Progress(int percent, string text);
        void Pause(int milliseconds);
        void Prepare();
        void Acquire();
        MilelixPackageInfo Inspect();
        void SaveCache();
        void StopRunning();
        void BackupConfig();
        bool Uninstall();
        int RunInstaller(int attempt);
        void RestoreConfig();
        void EnsureService();
        /// <summary>
        /// Receives both whether the installer was started and whether the install succeeded, so an
        /// implementation can tidy up differently for each outcome.
        /// </summary>
        void Cleanup(bool installStarted, bool succeeded);
    }
}
