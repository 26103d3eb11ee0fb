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
            // Every line, the install's own included, is kept with its time for LogLines.
            List<string> lines = new List<string>();
            Action<string> log = delegate (string text) { lock (lines) { lines.Add(DateTime.Now.ToString("o") + " | " + text); } };
            stage = stage ?? delegate { };
            // Each new step text of the install is a stage; the download's running percentages
            // (between the download at 5 and the package check at 48) are not.
            HashSet<string> seen = new HashSet<string>();
            Action<int, string> report = delegate (int percent, string text)
            {
                if (progress != null) { progress(percent, text); }
                if ((percent <= 5 || percent >= 48) && text != null && seen.Add(text)) { stage(text); }
            };
            MilelixUpdateResult result;
            // One scope over the whole reinstall: the marks of each stop inside it are extended to
            // its end, so the scan does not report the removal as a fault.
            using (MilelixSelfStops.Scope("id-reset"))
            {
                // The removal (stop, config backup, uninstall, restore) runs as in every install;
                // an ID reset always removes first (MilelixUpgradeFirst refuses the in-place path).
                result = UnifiedInstall.Run(new NativeInstallSteps(plan, report, log));
                if (result.Success && plan.ResetRandomId)
                {
                    stage(MilelixIdReset.Stage);
                    try
                    {
                        List<MilelixInstallationInfo> installed = DiagnosticEngine.FindInstalledApplicationsStrict();
                        using (MilelixDataServicePause pause = new MilelixDataServicePause(MilelixCleanInstall.RemovalRoots(installed), log))
                        {
                            pause.Pause();
                            MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(installed, log), confirmClose ?? delegate { return true; }, log);
                            MilelixProcessCloser.StopAll(log);
                            MilelixDataServicePause.RequireNoRunningMilelix();
                            // The restored config brought the old identity back with it; it goes
                            // now, into a backup, and is never put back: the service makes a new
                            // one when it starts.
                            result.DataBackupDirectory = MilelixDataFiles.NewPrivateFolder("IdReset");
                            List<string> files = MilelixServiceIdentity.ServiceConfigFiles();
                            int removed = MilelixIdReset.ClearServiceIdentity(files, result.DataBackupDirectory, log);
                            string left = files.Find(System.IO.File.Exists);
                            if (left != null) { throw new System.IO.IOException("فایل شناسهٔ سرویس پاک نشد: " + left); }
                            log("Service identity cleared; files=" + removed + "; backup=" + result.DataBackupDirectory);
                            // The finish step starts the service, which then makes the new identity.
                            pause.PreserveStopped = true;
                        }
                    }
                    catch (Exception error)
                    {
                        result.Success = false;
                        result.FailureStage = MilelixIdReset.Stage;
                        result.FailureReason = "شناسهٔ قبلی پاک نشد: " + error.GetBaseException().Message;
                        result.Message = "درسان‌دسک دوباره نصب شد، ولی شناسهٔ قبلی پاک نشد (مرحله: " + MilelixIdReset.Stage + ").\r\n" + result.FailureReason;
                        log("ID reset stopped; reason=" + result.FailureReason);
                    }
                }
            }
            result.LogLines.Clear();
            lock (lines) { result.LogLines.AddRange(lines); }
            return result;
        }

        /// Reads and checks the installer's product name, version and signature.
        internal static MilelixPackageInfo InspectPackage(string path, bool exe, Version minimumVersion, bool requireAuthenticodeSignature)
        {
            throw new NotImplementedException();
        }

        internal static List<UninstallCommand> BuildUninstallCommands(IEnumerable<MilelixInstallationInfo> installations)
        {
            List<UninstallCommand> commands = new List<UninstallCommand>();
            foreach (MilelixInstallationInfo installation in installations ?? new MilelixInstallationInfo[0])
            {
                if (installation == null) continue;
                string text = installation.QuietUninstallString ?? installation.UninstallString ?? "";
                bool msi = text.Length == 0 || text.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0;
                // The product code, else the one in an "MsiExec.exe /X{...}" line, else the key name.
                string code = MilelixUpgradeFirst.Code(installation.ProductCode);
                System.Text.RegularExpressions.Match inText = System.Text.RegularExpressions.Regex.Match(text, @"\{[0-9A-Fa-f-]{36}\}");
                if (code == null && msi && inText.Success) { code = MilelixUpgradeFirst.Code(inText.Value); }
                if (code == null && msi) { code = MilelixUpgradeFirst.Code(installation.RegistryKeyName); }
                UninstallCommand command = new UninstallCommand { Installation = installation, Description = installation.DisplayText ?? installation.RegistryKeyName ?? "MilelixDesk" };
                if (msi && code != null)
                {
                    // Quiet, no restart: 3010 then reports a restart the caller passes on.
                    command.FileName = System.IO.Path.Combine(Environment.SystemDirectory, "msiexec.exe");
                    command.Arguments = "/x " + code + " /qn /norestart REBOOT=ReallySuppress";
                    command.Description += " " + code;
                }
                else
                {
                    string arguments;
                    command.FileName = MilelixCleanInstall.ProgramOf(text, out arguments);
                    command.Arguments = arguments;
                    // An entry with no command at all has nothing to run.
                    if (command.FileName == null) continue;
                }
                // Two entries of one product (both registry views) are removed once.
                if (commands.Exists(c => string.Equals(c.FileName, command.FileName, StringComparison.OrdinalIgnoreCase) && string.Equals(c.Arguments, command.Arguments, StringComparison.OrdinalIgnoreCase))) continue;
                commands.Add(command);
            }
            return commands;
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
