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
            // (InstallerCache's "... N٪" lines) are not.
            HashSet<string> seen = new HashSet<string>();
            Action<int, string> report = delegate (int percent, string text)
            {
                if (progress != null) { progress(percent, text); }
                if (text != null && !text.EndsWith("٪") && seen.Add(text)) { stage(text); }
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
            var package = new MilelixPackageInfo();
            // The signature is judged before the package itself is opened for reading.
            bool signatureChecked = false;
            try
            {
                int trust = MilelixRescueNative.VerifyTrust(path);
                signatureChecked = true;
                package.SignatureStatus = trust == 0 ? MilelixPackageInfo.Valid
                    : trust == unchecked((int)0x800B0100) ? "NotSigned" : "Invalid (0x" + trust.ToString("X8") + ")";
            }
            catch (Exception error) when (error is DllNotFoundException || error is EntryPointNotFoundException)
            {
                package.SignatureStatus = "NotChecked (wintrust.dll: " + error.GetType().Name + ")";
            }
            try { package.Signer = MilelixRescueNative.SignerName(path); }
            catch (Exception) { package.Signer = null; }
            if (requireAuthenticodeSignature && package.SignatureStatus != MilelixPackageInfo.Valid)
            {
                throw new InvalidOperationException(signatureChecked
                    ? "امضای دیجیتال فایل نصب معتبر نیست (" + package.SignatureStatus + ")."
                    : "امضای دیجیتال فایل نصب بررسی نشد: WinVerifyTrust (wintrust.dll) روی این سیستم در دسترس نیست.");
            }
            if (exe)
            {
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                package.ProductName = info.ProductName;
                package.VersionText = MilelixInstallationInfo.ParseVersion(info.ProductVersion) != null ? info.ProductVersion : info.FileVersion;
            }
            else
            {
                try
                {
                    package.ProductName = MilelixRescueNative.Property(path, "ProductName");
                    package.VersionText = MilelixRescueNative.Property(path, "ProductVersion");
                }
                catch (Exception error) when (error is DllNotFoundException || error is EntryPointNotFoundException)
                {
                    throw new InvalidOperationException("نسخهٔ بستهٔ MSI خوانده نشد و قدیمی‌تر نبودنش بررسی نشد: جدول Property با msi.dll خوانده می‌شود و msi.dll روی این سیستم در دسترس نیست (" + error.GetType().Name + ").");
                }
            }
            // Build metadata after '+' is not part of the version.
            package.VersionText = package.VersionText == null ? null : package.VersionText.Split('+')[0].Trim();
            package.Version = MilelixInstallationInfo.ParseVersion(package.VersionText);
            if (package.Version == null)
                throw new InvalidOperationException("نسخهٔ فایل نصب خوانده نشد" + (string.IsNullOrEmpty(package.VersionText) ? "." : ": «" + package.VersionText + "»."));
            if (minimumVersion != null && package.Version.CompareTo(MilelixInstallationInfo.ParseVersion(minimumVersion.ToString())) < 0)
                throw new InvalidOperationException("نسخهٔ فایل نصب (" + package.VersionText + ") از نسخهٔ لازم (" + minimumVersion + ") قدیمی‌تر است؛ نسخهٔ پایین‌تر نصب نمی‌شود.");
            return package;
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
                UninstallCommand command = new UninstallCommand { Installation = installation, Description = installation.DisplayText ?? installation.RegistryKeyName ?? UnifiedInstalled.AppName };
                if (msi && code != null)
                {
                    // Quiet, no restart: 3010 then reports a restart the caller passes on.
                    command.FileName = NativeServerReach.System32("msiexec.exe");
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
            var info = new System.Diagnostics.ProcessStartInfo(fileName, arguments ?? "");
            // An administrator runs the program directly; otherwise Windows asks for elevation.
            if (UnifiedProgram.IsAdmin()) { info.UseShellExecute = false; info.CreateNoWindow = true; }
            else { info.UseShellExecute = true; info.Verb = "runas"; }
            if (log != null) log("Run (" + description + "): " + fileName + " " + arguments);
            System.Diagnostics.Process process;
            try { process = System.Diagnostics.Process.Start(info); }
            catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 1223)
            {
                throw new InvalidOperationException("اجازهٔ دسترسی مدیر برای «" + description + "» داده نشد.");
            }
            if (process == null) throw new InvalidOperationException("«" + description + "» اجرا نشد: " + fileName);
            using (process)
            {
                // An installer still running is not killed: stopping it halfway would leave the
                // product half-installed.
                if (!process.WaitForExit(timeoutMs))
                    throw new TimeoutException("«" + description + "» پس از " + timeoutMs / 60000 + " دقیقه هنوز تمام نشده است.");
                if (log != null) log("Run (" + description + ") exit=" + process.ExitCode);
                return process.ExitCode;
            }
        }

        internal static string QuoteWindowsArgument(string argument)
        {
            // The rules CommandLineToArgvW reads back: quotes only when needed, backslashes doubled
            // before a quote and at the end, embedded quotes escaped.
            if (string.IsNullOrEmpty(argument)) return "\"\"";
            if (argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return argument;
            var quoted = new System.Text.StringBuilder("\"");
            int slashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\') { slashes++; continue; }
                quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                quoted.Append(c);
            }
            return quoted.Append('\\', slashes * 2).Append('"').ToString();
        }

        internal static bool IsSuccessfulInstallerExitCode(int code, bool rebootIsFailure)
        {
            // 3010 (restart needed) and 1641 (restart started) are successes that need a restart.
            return code == 0 || (!rebootIsFailure && (code == 3010 || code == 1641));
        }

        /// The message for a failed installer run, naming its exit code, the installer and the log.
        internal static string InstallFailedMessage(int code, string installerPath, string logPath)
        {
            string meaning = InstallerExitMeaning(code);
            return "نصب‌کننده با کد " + code + (meaning == null ? "" : " (" + meaning + ")") + " پایان یافت."
                + "\r\nفایل نصب: " + installerPath
                + (string.IsNullOrEmpty(logPath) ? "" : "\r\nگزارش نصب: " + logPath);
        }

        /// What an installer exit code means, or null when it is not a known code.
        internal static string InstallerExitMeaning(int code)
        {
            switch (code)
            {
                case 0: return "موفق";
                case 1601: return "سرویس Windows Installer در دسترس نیست";
                case 1602: return "نصب به دست کاربر لغو شد";
                case 1603: return "خطای جدی در هنگام نصب";
                case 1605: return "این محصول نصب نیست";
                case 1612: return "منبع نصب در دسترس نیست";
                case 1618: return "نصب دیگری در حال اجراست";
                case 1619: return "فایل نصب باز نشد";
                case 1620: return "فایل نصب معتبر نیست";
                case 1622: return "فایل گزارش نصب باز نشد";
                case 1625: return "سیاست سیستم این نصب را منع کرده است";
                case 1633: return "این بسته برای این نوع ویندوز نیست";
                case 1638: return "نسخهٔ دیگری از این محصول نصب است";
                case 1639: return "فرمان نصب نادرست است";
                case 1641: return "نصب شد و ویندوز در حال راه‌اندازی دوباره است";
                case 3010: return "نصب شد؛ راه‌اندازی دوبارهٔ ویندوز لازم است";
                default: return null;
            }
        }
    }
}
