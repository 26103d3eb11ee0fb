using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>The operations MilelixOldCopies runs through to find and remove a second, old copy of the client.</summary>
    internal interface IOldCopyOps
    {
        /// <summary>The installed copies of the client (Uninstall registry entries).</summary>
        List<MilelixInstallationInfo> Installed();
        bool Administrator { get; }
        List<MilelixDeskUpdater.UninstallCommand> Commands(IList<MilelixInstallationInfo> copies);
        /// <summary>Runs one removal command and returns its exit code.</summary>
        int Run(MilelixDeskUpdater.UninstallCommand command);
        void Log(string text);
    }
}
