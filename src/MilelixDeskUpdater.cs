using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// Package checks, uninstall commands, elevated runs and installer exit codes for MilelixDesk updates.
    internal static class MilelixDeskUpdater
    {
        /// One removal command for one old installation.
        internal sealed class UninstallCommand
        {
            internal string FileName;
            internal string Arguments;
            internal string Description;
            internal MilelixInstallationInfo Installation;
        }

        /// Runs the whole install for the plan (ID reset included when the plan asks for it);
        /// the callbacks confirm the registry cleanup and the closing of running copies.
        internal static MilelixUpdateResult ExecuteMarked(MilelixUpdatePlan plan, Action<int, string> progress, Func<RegistryCleanupScan, bool> confirmRegistry, Func<List<RunningMilelixProcess>, bool> confirmClose, Action<string> stage)
        {
            throw new NotImplementedException();
        }

        /// Reads and checks the installer's product name, version and signature.
        internal static MilelixPackageInfo InspectPackage(string path, bool exe, Version minimumVersion, bool requireAuthenticodeSignature)
        {
            throw new NotImplementedException();
        }

        internal static List<UninstallCommand> BuildUninstallCommands(IEnumerable<MilelixInstallationInfo> installations)
        {
            throw new NotImplementedException();
        }

        /// Runs a program and waits for it, returning its exit code.
        internal static int RunElevated(string fileName, string arguments, int timeoutMs, string description, Action<string> log)
        {
            throw new NotImplementedException();
        }

        internal static string QuoteWindowsArgument(string argument)
        {
            throw new NotImplementedException();
        }

        internal static bool IsSuccessfulInstallerExitCode(int code, bool rebootIsFailure)
        {
            throw new NotImplementedException();
        }

        /// The message for a failed installer run, naming its exit code, the installer and the log.
        internal static string InstallFailedMessage(int code, string installerPath, string logPath)
        {
            throw new NotImplementedException();
        }

        /// What an installer exit code means, or null when it is not a known code.
        internal static string InstallerExitMeaning(int code)
        {
            throw new NotImplementedException();
        }
    }
}
