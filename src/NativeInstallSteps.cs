using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PrilaVia
{
    /// Installation steps that touch the machine, the disk and the network. The decisions in
    /// MilelixUpdateFlow / MilelixInstallRescue / MilelixUpgradeFirst are made elsewhere; this layer
    /// supplies the effects they are asked for, in the order they are asked for them.
    internal sealed class NativeInstallSteps : IInstallSteps, IInstallRescue
    {
        readonly MilelixUpdatePlan plan;
        readonly Action<int,string> progress;
        readonly Action<string> log;
        readonly bool inPlace;

        InstallerAcquisition acquisition;
        MilelixDataServicePause pause;
        MilelixConfigBackup config;
        string configFolder;
        string temporary;
        string installer;
        string logPath;
        bool exe;
        bool upgradeFirst;
        string packageUpgradeCode;
        List<PreviousPackage> previous = new List<PreviousPackage>();
        readonly List<string> workFolders = new List<string>();
        // A broken registration whose removal failed is cleared only after a registry backup;
        // Cleared holds the message, ClearedBackup the backup folder.
        internal string Cleared;
        internal string ClearedBackup;
        string previousVersion;

        /// <summary>
        /// Null callbacks become no-ops, so log and progress are always callable.
        /// </summary>
        internal NativeInstallSteps(MilelixUpdatePlan plan, Action<int,string> progress, Action<string> log, bool inPlace = false)
        { this.plan = plan; this.progress = progress ?? delegate { }; this.log = log ?? delegate { }; this.inPlace = inPlace; }

        /// <summary>
        /// Old versions are removed first unless the run is in place or the upgrade-first choice
        /// was taken.
        /// </summary>
        public bool RemoveBeforeInstall { get { return !inPlace && !upgradeFirst; } }
        public UpgradeChoice ChooseUpgradeFirst(MilelixPackageInfo package)
        {
            // In place skips both the UpgradeCode read and the decision, leaving upgradeFirst
            // unchanged.
            if (inPlace) { return new UpgradeChoice { InPlace = true, Reason = "requested in place (64-bit switch)" }; }
            // Only an MSI has an UpgradeCode; a failed read leaves it null, and OldStillInstalled
            // then receives null.
            if (!exe) { try { packageUpgradeCode = MilelixRescueNative.Property(installer, "UpgradeCode"); } catch (Exception) { } }
            UpgradeChoice choice = MilelixUpgradeFirst.Decide(MilelixRescueNative.Facts(installer, exe, plan, package.Version));
            // Stored because RemoveBeforeInstall and RestoreConfig both depend on it.
            upgradeFirst = choice.InPlace;
            return choice;
        }
        public void CapturePrevious()
        {
            previous = MilelixRescueNative.CapturePrevious(plan, log, out previousVersion);
            // Each package folder is recorded once, so Cleanup deletes it once, and only on
            // success.
            foreach (PreviousPackage packageInfo in previous) { string folder = Path.GetDirectoryName(packageInfo.Path); if (!workFolders.Contains(folder)) { workFolders.Add(folder); } }
        }
        public bool PreviousAvailable { get { return previous.Count > 0; } }
        public string PreviousVersion
        {
            get
            {
                // A version captured with the previous packages wins; otherwise the highest parsed
                // version among old and unresolved installations, or null when none parsed.
                if (previousVersion != null) { return previousVersion; }
                MilelixInstallationInfo best = plan.OldInstallations.Concat(plan.UnresolvedInstallations).Where(i => i.ParsedVersion != null).OrderByDescending(i => i.ParsedVersion).FirstOrDefault();
                return best == null ? null : best.DisplayVersion;
            }
        }
        public bool OtherArchitectureValid
        {
            get { return MilelixInstallRescue.OtherArchitectureValid(Environment.Is64BitOperatingSystem, MilelixRescueNative.WindowsVersion(), UnifiedUpdate.TargetX64 ?? Environment.Is64BitOperatingSystem, exe, UnifiedUpdate.RequireServerEdition); }
        }
        /// After an MSI that returned success: does MilelixDesk still show as installed?
        public bool OldStillInstalled() { return MilelixRescueNative.StillInstalled(plan, packageUpgradeCode); }
        public string ReadLog(string path) { return MilelixMsiLogVerdict.ReadText(path); }
        public RescueAttempt TryOtherArchitecture()
        {
            RescueAttempt attempt = MilelixRescueNative.OtherArchitecture(plan, progress, log);
            // Kept for Cleanup, which deletes it only when the install succeeded.
            if (attempt != null && attempt.Folder != null) { workFolders.Add(attempt.Folder); }
            return attempt;
        }
        public RescueAttempt TryPrevious()
        {
            // Packages are tried in captured order and the first success ends the loop; otherwise
            // the last failure is returned, or null when there are no previous packages.
            RescueAttempt outcome = null;
            foreach (PreviousPackage packageInfo in previous)
            {
                outcome = MilelixRescueNative.RunMsi(RescueStep.Previous, packageInfo.Path, packageInfo.Version.ToString(), log);
                outcome.Source = packageInfo.Source;
                if (outcome.Success) { return outcome; }
            }
            return outcome;
        }

        public bool HadPreviousInstall { get { return plan.OldInstallations.Count > 0 || plan.UnresolvedInstallations.Count > 0; } }
        public string InstallerPath { get { return installer; } }
        public string LogPath { get { return logPath; } }
        public void Log(string text) { log(text); }
        /// <summary>
        /// A failing progress callback must not stop the install.
        /// </summary>
        public void Progress(int percent, string text) { try { progress(percent, text); } catch (Exception) { } }
        public void Pause(int milliseconds) { Thread.Sleep(milliseconds); }

        public void Prepare()
        {
            MaintenanceSecurity.RequireAdministrator();
            UnifiedUpdate.PackageExtension(plan.InstallerUrl, UnifiedUpdate.TargetX64 ?? Environment.Is64BitOperatingSystem, UnifiedUpdate.AllowServerEdition, UnifiedUpdate.RequireServerEdition);
            exe = Path.GetExtension(plan.InstallerFileName).Equals(".exe", StringComparison.OrdinalIgnoreCase);
            // A fresh GUID folder per run keeps runs from sharing or overwriting each other's
            // installer.
            temporary = Path.Combine(Path.GetTempPath(), "MilelixDeskUpdate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            installer = Path.Combine(temporary, plan.InstallerFileName);
            log("Install started; detected=" + plan.DetectedVersion + "; required=" + plan.MinimumVersion + "; architecture=" + plan.ArchitectureLabel + "; previous=" + HadPreviousInstall + "; connection=" + UnifiedDirect.Describe());
        }

        public void Acquire()
        {
            // A repeated acquisition first releases the earlier one.
            if (acquisition != null) { acquisition.Dispose(); acquisition = null; }
            Progress(5, "در حال دریافت فایل نصب درسان‌دسک...");
            acquisition = InstallerCache.Acquire(plan.InstallerUrl, installer, InstallerCache.DefaultRoot, new InstallerHttpTransport(45000), progress, log);
            log("Installer acquired; reused=" + acquisition.Reused + "; final=" + acquisition.Record.FinalAddress + "; bytes=" + acquisition.Record.Length + "; sha256=" + acquisition.Record.Sha256);
        }

        public MilelixPackageInfo Inspect()
        {
            Progress(48, "در حال کنترل نسخه و امضای فایل نصب...");
            // Authenticode is required only when the plan asks for it and this is not a site
            // release; site releases are judged by SignerProblem below.
            MilelixPackageInfo package = MilelixDeskUpdater.InspectPackage(installer, exe, plan.MinimumVersion, plan.RequireAuthenticodeSignature && !plan.SiteRelease);
            string signerProblem = UnifiedSiteUpdate.SignerProblem(package, plan.SiteRelease);
            if (signerProblem != null) { throw new InvalidOperationException(signerProblem); }
            // A package older than any installation with a parsed version is refused; an equal
            // version passes, and installations without a parsed version never block.
            if (plan.OldInstallations.Concat(plan.UnresolvedInstallations).Any(i => i.ParsedVersion != null && package.Version.CompareTo(i.ParsedVersion) < 0)) { throw new InvalidOperationException("نسخهٔ فایل نصب از نسخهٔ نصب‌شده قدیمی‌تر است؛ نسخهٔ پایین‌تر نصب نمی‌شود."); }
            package.PackageLine = package.Checks(acquisition.Record.Length, acquisition.Record.Sha256);
            log("Package validated; ProductName=" + package.ProductName + "; ProductVersion=" + package.VersionText + "; SignatureStatus=" + package.SignatureStatus + "; Signer=" + package.Signer);
            return package;
        }

        public void SaveCache()
        {
            // The package is exactly the verified file; it is committed to the cache as validated.
            acquisition.CommitValidated(true);
        }

        public void StopRunning()
        {
            Progress(53, "در حال بستن درسان‌دسک قبلی...");
            // Kept in a field: RestoreConfig and RestoreServiceIdentity pause again, and Cleanup
            // decides whether the services stay stopped.
            pause = new MilelixDataServicePause(MilelixCleanInstall.RemovalRoots(plan.OldInstallations.Concat(plan.UnresolvedInstallations).ToList()), log);
            pause.Pause();
            // The predicate accepts every found process, so all of them are closed.
            MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(plan.OldInstallations, log), processes => true, log);
            MilelixProcessCloser.StopAll(log);
        }

        public void BackupConfig()
        {
            // Single throws unless exactly one root has this key.
            MilelixDataRoot server = MilelixDataFiles.Roots().Single(r => r.Key == "Roaming-0");
            configFolder = MilelixDataFiles.NewPrivateFolder("InstallConfig");
            MilelixConfigBackup current = new MilelixConfigBackup(server) { Skip = log };
            current.Capture(configFolder);
            // A failed earlier update can leave confirmed but not yet committed
            // backups. A pending backup from earlier is preferred over the new capture.
            MilelixConfigBackup retained = null;
            try { retained = MilelixConfigHandoff.Load(server, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid()); }
            catch (Exception ex) { log("Earlier pending config not usable: " + ex.Message); }
            // Whichever backup is chosen is verified and then saved as the pending handoff, so a
            // run that fails after this point leaves it for the next one. The skipped count logged
            // below is that of the new capture, even when the retained backup is used.
            config = retained ?? current;
            config.Skip = log;
            config.Verify();
            MilelixConfigHandoff.Save(config, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid());
            log("Config backup verified: " + config.Receipt.Path + "; files=" + config.Receipt.Files.Count + "; skipped=" + current.Skipped);
        }

        public bool Uninstall()
        {
            // Starts as the plain old installations, so a registry cleanup that throws still
            // leaves every old installation to be uninstalled.
            List<MilelixInstallationInfo> noted = plan.OldInstallations.ToList();
            try
            {
                RegistryCleanupScan registry = MilelixRegistryCleanup.Scan(plan.OldInstallations, false);
                MilelixUpdateResult registryResult = new MilelixUpdateResult();
                // Every registry entry is confirmed without asking.
                noted = MilelixReinstallCleanup.Complete(plan.OldInstallations, registry, true, delegate { return true; }, (entries, notes) => MilelixRegistryCleanup.Execute(entries, notes, false), registryResult);
                foreach (string line in registryResult.LogLines) { log(line); }
            }
            catch (Exception ex) { log("Registry cleanup before removal skipped: " + ex.GetBaseException().Message); }

            bool rebootRequested = false;
            // One command at a time, and the MSI's own answer settles each: a later uninstall must
            // not run against a machine an earlier one left half-done, and the log is per command.
            List<string> blocked = new List<string>();
            List<string> cleared = new List<string>();
            foreach (MilelixDeskUpdater.UninstallCommand command in MilelixDeskUpdater.BuildUninstallCommands(noted))
            {
                Progress(70, "در حال حذف نسخهٔ قبلی درسان‌دسک...");
                string arguments = command.Arguments;
                if (string.Equals(System.IO.Path.GetFileName(command.FileName), "msiexec.exe", StringComparison.OrdinalIgnoreCase))
                {
                    // An MSI removal writes its own verbose log.
                    try { string removeLog = MilelixMsiLogging.CreateLogPath(); arguments = arguments + " /L*V " + MilelixDeskUpdater.QuoteWindowsArgument(removeLog); log("Uninstall MSI log: " + removeLog); }
                    catch (Exception ex) { log("Uninstall log unavailable: " + ex.Message); }
                }
                int exitCode = MilelixDeskUpdater.RunElevated(command.FileName, arguments, 900000, "حذف نسخهٔ قبلی", null);
                log("Uninstall; item=" + command.Description + "; exitCode=" + exitCode);
                // 3010 and 1641 are Windows Installer success codes that ask for or start a
                // reboot; they count as removed, and the reboot is reported to the caller.
                if (exitCode == 3010 || exitCode == 1641) { rebootRequested = true; continue; }
                if (exitCode != 0)
                {
                    // A command that failed but left the product without its files is a stale
                    // registration, forgotten behind a registry backup instead of reported as a
                    // stuck setup. Another installation in progress (1618) is always reported.
                    if (exitCode != 1618 && ForgetBroken(command)) { cleared.Add(command.Description); continue; }
                    blocked.Add(command.Description + " (کد " + exitCode + ")");
                }
            }
            // Built before the throw below, so Cleanup still logs which registrations were
            // forgotten even when another removal blocked.
            if (cleared.Count > 0) { Cleared = "ثبت نصب نیمه‌کارهٔ «" + string.Join("»، «", cleared.ToArray()) + "» (فایل‌هایش دیگر روی دیسک نبود و حذف عادی‌اش خطا داد) پس از پشتیبان‌گیری از رجیستری پاک شد؛ پشتیبان: " + ClearedBackup; }
            if (blocked.Count > 0) { throw new IOException("حذف نسخهٔ قبلی کامل نشد: " + string.Join("، ", blocked.ToArray()) + "؛ نسخهٔ جدید روی آن نصب شد."); }
            return rebootRequested;
        }
        bool ForgetBroken(MilelixDeskUpdater.UninstallCommand command)
        {
            MilelixInstallationInfo product = command.Installation;
            try
            {
                // A product that is not eligible is reported as blocked, never forgotten.
                if (!MilelixMsiRegistration.Eligible(product)) { return false; }
                if (!MilelixMsiRegistration.FilesGone(product, MilelixMsiRegistration.FolderHasApp))
                {
                    // There IS something to remove, just not this way: removing the registration
                    // now would leave that program's files behind with no uninstall at all.
                    log("Removal failed but the program files are still there; registration kept: " + product.DisplayText);
                    return false;
                }
                // One backup folder for the whole run, created on the first forgotten registration
                // and shared by every later one.
                if (ClearedBackup == null) { ClearedBackup = MilelixDataFiles.NewPrivateFolder("MsiRegistration"); }
                // The backup is named after the packed product code, else the packed registry key
                // name, else "product".
                string backupName = MilelixMsiRegistration.Pack(product.ProductCode) ?? MilelixMsiRegistration.Pack(product.RegistryKeyName) ?? "product";
                MsiForgetResult result = MilelixMsiRegistration.Forget(product, Path.Combine(ClearedBackup, backupName), new NativeMsiRegistrationOps(log));
                log("Broken registration of " + product.DisplayText + ": done=" + result.Done + "; removed=" + result.Removed.Count + (result.Error == null ? "" : "; error=" + result.Error));
                // Only a completed removal counts as cleared; otherwise the caller reports the
                // command as blocked.
                return result.Done;
            }
            catch (Exception ex) { log("Broken registration cleanup skipped: " + ex.GetBaseException().Message); return false; }
        }
        public int RunInstaller(int attempt)
        {
            // The attempt number is ignored here: the exe runs quietly with no log and no retry
            // preparation.
            if (exe) { return MilelixDeskUpdater.RunElevated(installer, "/qn /norestart REBOOT=ReallySuppress", 900000, "نصب نسخه جدید", null); }
            // A retry runs under a new log name and inside its own directory, where the
            // package is a verified copy; nothing earlier is overwritten.
            if (attempt > 1) { PrepareRetry(); }
            // Without a log path the MSI still runs, with /passive and no log, and LogPath stays
            // null.
            try { logPath = MilelixMsiLogging.CreateLogPath(); } catch (Exception ex) { logPath = null; log("MSI log unavailable: " + ex.Message); }
            // Full path to the system copy, so msiexec is not looked up through PATH.
            string msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            string arguments = logPath != null ? MilelixMsiLogging.InstallArguments(installer, logPath) : "/i " + MilelixDeskUpdater.QuoteWindowsArgument(installer) + " /passive /norestart";
            return MilelixDeskUpdater.RunElevated(msiexec, arguments, 900000, "نصب نسخه جدید", null);
        }

        string retryRoot;
        string savedTmp;
        string savedTemp;
        /// A second run must not meet the machine exactly as the first one left it: the Windows
        /// Installer service is stopped, and the package runs from a verified copy in its own
        /// folder with TMP/TEMP pointed inside it.
        void PrepareRetry()
        {
            // /y also stops dependent services without prompting; a failed stop is only logged and
            // the retry goes on.
            try { CommandResult service = DiagnosticEngine.RunCommand(Path.Combine(Environment.SystemDirectory, "net.exe"), "stop msiserver /y", 30000); log("Retry: Windows Installer service stop exit=" + service.ExitCode); }
            catch (Exception ex) { log("Retry: msiserver stop: " + ex.GetBaseException().Message); }
            // Comparing the copy with the original proves the file that will run is the file
            // that was verified. The name is unchanged.
            try
            {
                // Eight hex digits of a GUID name the retry folder under the common application
                // data folder.
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MilelixDesk-Diagnostic", "Install-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                string tmp = Path.Combine(root, "tmp");
                Directory.CreateDirectory(tmp);
                string copy = Path.Combine(root, Path.GetFileName(installer));
                File.Copy(installer, copy, true);
                if (!MilelixMsiRegistration.SameFile(copy, installer)) { throw new IOException("کپی فایل نصب با اصل یکسان نیست."); }
                // The package path moves to the copy only after the comparison passed; on any
                // failure above, the retry runs from the path used before.
                installer = copy;
                retryRoot = root;
                // Saved only once, before the first redirection, so a second retry does not record
                // its own tmp folder as the value to put back. A missing variable is saved as an
                // empty string, and setting an empty string removes the variable again in Cleanup.
                if (savedTmp == null) { savedTmp = Environment.GetEnvironmentVariable("TMP") ?? ""; savedTemp = Environment.GetEnvironmentVariable("TEMP") ?? ""; }
                // The change is made at process level, for programs started after it.
                Environment.SetEnvironmentVariable("TMP", tmp);
                Environment.SetEnvironmentVariable("TEMP", tmp);
                log("Retry: package copied to " + copy + "; TMP/TEMP=" + tmp);
            }
            catch (Exception ex) { log("Retry: package copy skipped: " + ex.GetBaseException().Message); }
        }

        public void RestoreConfig()
        {
            MilelixDataRoot server = MilelixDataFiles.Roots().Single(r => r.Key == "Roaming-0");
            MilelixConfigBackup restore = config;
            // An empty receipt also passes the all-files-present check below, so nothing is
            // restored and the backup is kept.
            if (inPlace || upgradeFirst)
            {
                // An in-place upgrade that left every backed-up config file in place needs
                // no restore; the backup is kept.
                if (restore != null && restore.Receipt != null && restore.Receipt.Files.All(f => File.Exists(f.Path)))
                {
                    log("In-place upgrade: config files are all present; nothing restored. Backup kept: " + restore.Receipt.Path);
                    try { MilelixConfigHandoff.Consume(restore, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid()); } catch (Exception ex) { log("Pending config marker: " + ex.Message); }
                    RestoreServiceIdentity();
                    return;
                }
            }
            // Reached with no backup in hand when BackupConfig did not run on this instance; the
            // pending handoff from an earlier run is used, and with none the existing config
            // stays.
            if (restore == null) { restore = MilelixConfigHandoff.Load(server, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid()); if (restore == null) { log("No config to restore; the existing config folder was left in place."); return; } if (configFolder == null) { configFolder = MilelixDataFiles.NewPrivateFolder("InstallConfig"); } }
            restore.Skip = log;
            // The installer may have rewritten config files. Stop processes from the newly
            // installed product before restoring.
            try { if (pause != null) { pause.Pause(); } } catch (Exception ex) { log("Service pause before restore: " + ex.Message); }
            // This time the processes come from the installed applications found now, not from the
            // old installations in the plan.
            MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(DiagnosticEngine.FindInstalledApplicationsStrict(), log), processes => true, log);
            MilelixProcessCloser.StopAll(log);
            restore.Restore(configFolder, log);
            // Consumed only after Restore returned; a restore that throws leaves the pending
            // backup for a later run.
            MilelixConfigHandoff.Consume(restore, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid());
            RestoreServiceIdentity();
        }
        /// Puts back a pending service identity. Any failure is logged and never treated as
        /// fatal - the install itself has already succeeded.
        void RestoreServiceIdentity()
        {
            // Without a pending identity marker there is nothing to do.
            if (!MilelixServiceIdentity.Pending(MilelixServiceIdentity.PendingMarker)) { return; }
            try
            {
                if (pause != null) { pause.Pause(); }
                MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(DiagnosticEngine.FindInstalledApplicationsStrict(), log), processes => true, log);
                MilelixProcessCloser.StopAll(log);
                // Throws when a copy is still running, which lands in the catch below and skips
                // the restore.
                MilelixDataServicePause.RequireNoRunningMilelix();
                MilelixServiceIdentity.Restore(MilelixServiceIdentity.PendingMarker, log);
            }
            catch (Exception ex) { log("Service identity restore skipped: " + ex.GetBaseException().Message); }
        }
        public void EnsureService()
        {
            MaintenanceResult service = new MaintenanceResult();
            service.CreateFolder("InstallServiceLogs");
            try
            {
                NativeMilelixServiceRepair steps = new NativeMilelixServiceRepair(service);
                MilelixServiceRepairFlow.Run(steps, true, () => service.Changed = true);
                // Each option is applied on its own, so one failing does not stop the other.
                try { MilelixInAppService.Enable(steps.Read().Executable, service.Log); } catch (Exception ex) { service.Log("In-app service option: " + ex.Message); }
                try { UnifiedDirect.ApplyAppOption(steps.Read().Executable, service.Log, null); } catch (Exception ex) { service.Log("App direct-internet option: " + ex.Message); }
            }
            finally
            {
                // Whatever was recorded must not be lost when a later step stops the flow short.
                foreach (string line in service.Lines) { log(line); }
            }
        }
        public void Cleanup(bool installStarted, bool succeeded)
        {
            // Dispose errors are swallowed so cleanup goes on. Below, PreserveStopped is set
            // before pause is disposed, and its restore failures are read only afterwards.
            try { if (acquisition != null) { acquisition.Dispose(); } } catch (Exception) { }
            // Paused services stay stopped once the install was started; otherwise their
            // previous state is put back.
            if (pause != null) { pause.PreserveStopped = installStarted; pause.Dispose(); foreach (string item in pause.RestoreFailures) { log("Service restore: " + item); } }
            // The installer temp is removed unless a started installation failed
            // (which keeps its MSI log for diagnosis).
            if (temporary != null && Directory.Exists(temporary)) { if (succeeded || !installStarted) { Directory.Delete(temporary, true); } }
            // The TMP/TEMP redirection belongs to this process only; put it back.
            if (savedTmp != null) { Environment.SetEnvironmentVariable("TMP", savedTmp); Environment.SetEnvironmentVariable("TEMP", savedTemp); }
            // A retry folder is removed only on success: a failed one is kept for diagnosis.
            try { if (retryRoot != null && succeeded && Directory.Exists(retryRoot)) { Directory.Delete(retryRoot, true); } } catch (Exception) { }
            // Work folders from earlier packages and rescue attempts are removed only when the
            // install succeeded.
            if (succeeded) { foreach (string folder in workFolders) { try { if (Directory.Exists(folder)) { Directory.Delete(folder, true); } } catch (Exception) { } } }
            // Logged last, so the forgotten registrations and their backup folder close the log.
            if (Cleared != null) { log(Cleared); }
        }
    }
    /// What is known about an installed product: its version, where it is, and what was
    /// wrong with it.
    internal sealed class InstalledState
    {
        internal string Version;
        internal bool Installed;
        internal string Executable;
        internal string Source;
        internal string Broken;
    }
}
