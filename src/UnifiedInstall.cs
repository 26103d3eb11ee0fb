/*
 * Runs a product installation as a fixed sequence over an IInstallSteps implementation: prepare,
 * download (retried once in the other proxy mode after a network error), inspect the package, save
 * the cache, and, when an earlier install exists, back it up and optionally stop and remove it,
 * then run the installer up to twice. A failed install goes to Rescue, which reads the MSI log
 * and, if the old product is gone, works through the rescue plan until one step succeeds. Side
 * stages go through Optional, so their exceptions become warnings instead of ending the run. Fail
 * records the stage where the run stopped and its message on the one shared result object. Cleanup
 * runs last in a finally block and is told whether the installer was started and whether the run
 * succeeded.
 */
using System;
using System.IO;

namespace PrilaVia {
    internal static class UnifiedInstall {
        /// <summary>
        /// Stage labels are passed to Optional; when a stage throws, its label becomes the prefix
        /// of the warning entry, as "label: message".
        /// </summary>
        internal const string StageCache = "ذخیرهٔ فایل نصب برای دفعات بعد";
        internal const string StageStop = "بستن درسان‌دسک قبلی";
        internal const string StageBackup = "پشتیبان‌گیری از config";
        internal const string StageUninstall = "حذف نسخهٔ قبلی";
        internal const string StageRestore = "بازگرداندن config";
        internal const string StageService = "ثبت و اجرای سرویس";
        internal const string StageCleanup = "پاک‌سازی فایل‌های موقت";

        /// <summary>
        /// Every returning path hands back the same result object. Failures before the installer
        /// runs end through Fail with FailureStage set. Exceptions from unguarded calls such as
        /// Progress are not caught, but they still pass through the finally cleanup.
        /// </summary>
        internal static MilelixUpdateResult Run(IInstallSteps steps) {
            // DirectInstall is true only when there was no earlier install.
            var result = new MilelixUpdateResult { DirectInstall = !steps.HadPreviousInstall };
            // Each entry is kept twice: once in the result with a round-trip ("o") local
            // timestamp, and once as plain text in the steps' own log.
            Action<string> log = text => {
                result.LogLines.Add(DateTime.Now.ToString("o") + " | " + text);
                steps.Log(text);
            };
            // Set just before the first installer attempt, even if that attempt throws, so Cleanup
            // knows whether the installer may have run.
            bool installStarted = false;

            try {
                try {
                    steps.Prepare();
                } catch (Exception error) {
                    return Fail(result, log, "آماده‌سازی نصب", error.GetBaseException().Message);
                }

                // Returns null on success. Otherwise it returns a reason for the user that already
                // starts with the download prefix.
                string acquireError = AcquireBothModes(steps, log);
                if (acquireError != null) {
                    return Fail(result, log, "دریافت فایل نصب", acquireError);
                }

                MilelixPackageInfo package;
                try {
                    package = steps.Inspect();
                } catch (Exception error) {
                    return Fail(result, log, "کنترل فایل نصب", "فایل دریافت‌شده قابل نصب نیست: " + error.GetBaseException().Message);
                }
                result.PackageChecks = package.PackageLine;
                result.MsiLogPath = steps.LogPath;

                // Only step objects that also implement IInstallRescue get the upgrade-first
                // check, the capture of the previous version and the rescue plan after a failed
                // install.
                IInstallRescue rescue = steps as IInstallRescue;
                if (rescue != null && steps.HadPreviousInstall) {
                    try {
                        // The choice is only logged here. A null choice logs nothing, and an
                        // exception from the check is logged without stopping the run.
                        UpgradeChoice choice = rescue.ChooseUpgradeFirst(package);
                        if (choice != null) log((choice.InPlace ? "Upgrade first: " : "Remove first: ") + choice.Reason);
                    } catch (Exception error) {
                        log("Upgrade-first check skipped (remove first): " + error.GetBaseException().Message);
                    }
                    // The previous version is captured before anything is stopped or removed,
                    // while it is still in place.
                    Optional(result, log, MilelixInstallRescue.StageKeepPrevious, rescue.CapturePrevious);
                }
                Optional(result, log, StageCache, steps.SaveCache);

                // Backup runs for every earlier install, but stopping and uninstalling happen only
                // when RemoveBeforeInstall is set; otherwise the installer runs with the old
                // product still present.
                if (steps.HadPreviousInstall) {
                    if (steps.RemoveBeforeInstall) Optional(result, log, StageStop, steps.StopRunning);
                    Optional(result, log, StageBackup, steps.BackupConfig);
                    if (steps.RemoveBeforeInstall) {
                        Optional(result, log, StageUninstall, () => {
                            // A true return from Uninstall means the removal asked for a restart;
                            // the flag is kept and installation goes on.
                            if (steps.Uninstall()) {
                                result.RestartRequired = true;
                                log("Removal asked for a restart; the new version is installed anyway.");
                            }
                        });
                    }
                }

                steps.Progress(82, "در حال نصب نسخه " + package.VersionText + " درسان‌دسک...");
                int code = -1;
                string runError = null;
                // At most two attempts, and RunInstaller receives the attempt number. A thrown
                // exception counts as exit code -1 with its message kept in runError, and a later
                // attempt that runs clears that message.
                for (int attempt = 1; attempt <= 2; attempt++) {
                    try {
                        installStarted = true;
                        code = steps.RunInstaller(attempt);
                        runError = null;
                    } catch (Exception error) {
                        runError = error.GetBaseException().Message;
                        code = -1;
                    }
                    result.InstallerExitCode = code;
                    result.MsiLogPath = steps.LogPath;
                    log("Installer attempt " + attempt + "; exitCode=" + code + (runError == null ? "" : "; error=" + runError) + "; log=" + steps.LogPath);
                    // The loop stops at the first exit code that IsSuccessfulInstallerExitCode
                    // accepts, called with false as its second argument.
                    if (MilelixDeskUpdater.IsSuccessfulInstallerExitCode(code, false)) break;
                    if (attempt == 1) {
                        steps.Progress(84, "نصب‌کننده خطا داد (کد " + code + ")؛ یک بار دیگر با گزارش تفصیلی تلاش می‌شود...");
                        // 1618 is the Windows Installer code for another installation already in
                        // progress, so the retry waits 20 seconds instead of 3.
                        steps.Pause(code == 1618 ? 20000 : 3000);
                    }
                }
                // Marked as started even when both attempts threw.
                result.InstallStarted = true;

                if (!MilelixDeskUpdater.IsSuccessfulInstallerExitCode(code, false)) {
                    // If no exit code came back (-1 together with an exception message), the
                    // message reports the launch error and the installer path. Any other failure
                    // uses the updater's exit-code message, which also takes the log path.
                    string failure = runError != null && code == -1
                        ? "نصب‌کننده اجرا نشد: " + runError + "\r\nفایل نصب: " + steps.InstallerPath
                        : MilelixDeskUpdater.InstallFailedMessage(code, steps.InstallerPath, steps.LogPath);

                    bool oldKept = false;
                    // Without rescue support, rescued is null and oldKept stays false, so only the
                    // config restore runs before the failure is reported.
                    RescueAttempt rescued = rescue == null ? null : Rescue(result, steps, rescue, log, code, runError, out oldKept);
                    if (rescued != null && rescued.Success) {
                        // Even when the previous version is successfully reinstalled, the run
                        // still ends as a failure. The message then explains the reinstall first
                        // and the original failure after it.
                        if (rescued.Step == RescueStep.Previous) {
                            // The old copy is back on its place, so its settings go back with
                            // it and its own service is what must run afterwards.
                            Optional(result, log, StageRestore, steps.RestoreConfig);
                            // A restart the removal asked for stays pending too.
                            result.RestartRequired |= rescued.RestartRequired;
                            // The service is left alone while a restart is pending.
                            if (!result.RestartRequired) Optional(result, log, StageService, steps.EnsureService);
                            return Fail(result, log, "نصب نسخه جدید",
                                MilelixInstallRescue.PreviousReinstalled(rescued.Version, rescued.Source, result.InstallError) + "\r\n" + failure);
                        }
                        package.VersionText = rescued.Version ?? package.VersionText;
                        result.RescueNote = MilelixInstallRescue.OtherArchitectureInstalled(package.VersionText, result.InstallError);
                        result.MsiLogPath = rescued.LogPath;
                        code = rescued.Code;
                        // Fall through: the config and the service are set up the same way.
                    } else {
                        // No successful rescue: the config is restored if there was an earlier
                        // install, and the service is ensured only when Rescue found the old
                        // product still installed.
                        if (steps.HadPreviousInstall)
                            Optional(result, log, StageRestore, steps.RestoreConfig);
                        if (oldKept) Optional(result, log, StageService, steps.EnsureService);
                        Fail(result, log, "نصب نسخه جدید", failure);
                        // TopNotice is set by Rescue only when no planned step succeeded. It is
                        // placed in front of the message that Fail built.
                        if (result.TopNotice != null) result.Message = result.TopNotice + "\r\n" + result.Message;
                        return result;
                    }
                }

                // 3010 and 1641 are the Windows Installer codes for a restart that is required or
                // already started.
                if (code == 3010 || code == 1641)
                    result.RestartRequired = true;

                // Unlike the failure branch, this restore is not limited to runs that had an
                // earlier install.
                Optional(result, log, StageRestore, steps.RestoreConfig);
                if (!result.RestartRequired) Optional(result, log, StageService, steps.EnsureService);
                else log("Service step deferred until the Windows restart.");

                result.Success = true;
                // For example, with no rescue note and two warnings, the message gives the
                // installed version and then says that 2 side stages did not finish, with details
                // in the log.
                result.Message = (result.RescueNote == null ? "" : result.RescueNote + " ") + "نسخه " + package.VersionText + " نصب شد." +
                    (result.Warnings.Count == 0 ? "" : " " + result.Warnings.Count + " مرحلهٔ جانبی کامل نشد؛ جزئیات در گزارش آمده است.");
                steps.Progress(100, "نصب انجام شد.");
                return result;
            } finally {
                // Cleanup is itself optional, so its exception becomes a warning instead of
                // replacing the returned result or the exception already in flight. The lambda
                // reads Success at this point, after the run has set it.
                Optional(result, log, StageCleanup, () => steps.Cleanup(installStarted, result.Success));
            }
        }

        /// <summary>
        /// Works out why the install failed and, when an earlier product existed and is now gone,
        /// tries the planned rescue steps in order. It returns the first successful attempt. It
        /// returns null for a first install, when the old product is still installed (then oldKept
        /// is true), or when no step succeeded.
        /// </summary>
        internal static RescueAttempt Rescue(
            MilelixUpdateResult result, IInstallSteps steps, IInstallRescue rescue, Action<string> log,
            int code, string runError, out bool oldKept
        ) {
            oldKept = false;

            // Default facts are kept if the log cannot be read or analysed, so the error name and
            // hints are still computed.
            MsiLogFacts facts = new MsiLogFacts();
            try {
                facts = MilelixMsiLogVerdict.Analyze(rescue.ReadLog(steps.LogPath));
            } catch (Exception error) {
                log("MSI log not analysed: " + error.GetBaseException().Message);
            }
            result.InstallError = runError != null && code == -1
                ? "نصب‌کننده اجرا نشد: " + runError
                : MilelixMsiLogVerdict.ErrorName(code, facts);
            log("Install failure; error=" + result.InstallError + "; dllActions=" + facts.DllActions +
                "; dll1157=" + facts.Dll1157 + "; error1723=" + facts.Error1723);

            if (MilelixMsiLogVerdict.HelperBlocked(facts))
                result.Hints.Add(MilelixMsiLogVerdict.HelperBlockedHint(facts));

            // Log analysis and the helper hint come before this return, so first installs get them
            // too.
            if (!steps.HadPreviousInstall) return null; // first install: nothing to give back

            bool stillInstalled;
            try { stillInstalled = rescue.OldStillInstalled(); }
            catch (Exception error) {
                // If the check throws, the old product is assumed to still exist exactly when it
                // was not removed first.
                stillInstalled = !steps.RemoveBeforeInstall;
                log("Old-product check failed: " + error.GetBaseException().Message);
            }
            log("After the failed install: old product still installed=" + stillInstalled + "; removed first=" + steps.RemoveBeforeInstall);
            if (stillInstalled) {
                // The old product is still in place, so only a hint is added. The caller then
                // restores its service through oldKept.
                result.Hints.Add(MilelixInstallRescue.RolledBack(rescue.PreviousVersion, result.InstallError, !steps.RemoveBeforeInstall));
                oldKept = true;
                return null;
            }

            // If reading either option throws, the unread ones stay false when the plan is built.
            bool otherValid = false, previousAvailable = false;
            try {
                otherValid = rescue.OtherArchitectureValid;
                previousAvailable = rescue.PreviousAvailable;
            } catch (Exception error) { log("Rescue options unreadable: " + error.GetBaseException().Message); }

            // The first Plan argument is always true here. A thrown exception or a null result
            // becomes a failed attempt with a reason, and Step is overwritten so the logged and
            // returned attempt always names the planned step.
            foreach (RescueStep step in MilelixInstallRescue.Plan(true, otherValid, previousAvailable)) {
                steps.Progress(86, step == RescueStep.OtherArchitecture
                    ? "نسخهٔ جدید نصب نشد؛ نصب نسخهٔ ۳۲ بیتی امتحان می‌شود..."
                    : "نسخهٔ جدید نصب نشد؛ نسخهٔ قبلی دوباره نصب می‌شود...");
                RescueAttempt attempt; try {
                    attempt = step == RescueStep.OtherArchitecture ? rescue.TryOtherArchitecture() : rescue.TryPrevious();
                } catch (Exception error) { attempt = new RescueAttempt { Step = step, Reason = error.GetBaseException().Message }; }
                if (attempt == null) attempt = new RescueAttempt { Step = step, Reason = "نتیجه‌ای برنگشت" };
                attempt.Step = step;
                log("Rescue " + step + ": ran=" + attempt.Ran + "; success=" + attempt.Success + "; code=" + attempt.Code + "; reason=" + (attempt.Reason ?? "-"));
                if (attempt.Success) return attempt;
                // Each failed attempt becomes a hint, in plan order.
                result.Hints.Add(MilelixInstallRescue.AttemptLine(attempt));
            }

            // Reached only when no planned step succeeded, including when the plan is empty.
            result.TopNotice = MilelixInstallRescue.Notice(result.InstallError);
            return null;
        }

        // Only a network failure justifies a second try in the other proxy mode; any
        // other failure is reported as it is.
        private static string AcquireBothModes(IInstallSteps steps, Action<string> log) {
            // The first failure is returned at once unless direct mode is configured and the error
            // chain contains a network-type exception.
            string reason;
            try {
                steps.Acquire();
                return null;
            } catch (Exception error) {
                reason = Reason(error);
                log("Download failed (" + (UnifiedDirect.Enabled ? "direct" : "system") + " mode): " + error.GetBaseException().Message);
                if (!UnifiedDirect.Configured || !Network(error)) return reason;
            }

            // The global mode is flipped only for the second attempt and restored in finally,
            // whether that attempt succeeds or throws.
            bool wasDirect = UnifiedDirect.Enabled;
            try {
                UnifiedDirect.Set(!wasDirect);
                log("Download retried in " + (!wasDirect ? "direct" : "system") + " mode.");
                steps.Progress(6, "دریافت ناموفق بود؛ یک بار دیگر " + (!wasDirect ? "بدون پروکسی" : "با تنظیمات ویندوز") + " تلاش می‌شود...");
                steps.Acquire();
                return null;
            } catch (Exception error) {
                log("Download failed in the other mode too: " + error.GetBaseException().Message);
                return Reason(error);
            } finally {
                UnifiedDirect.Set(wasDirect);
            }
        }

        private static bool Network(Exception error) {
            // Walks the whole InnerException chain. A WebException, a SocketException or any
            // IOException at any depth counts, and by inheritance that includes IOException
            // subclasses such as FileNotFoundException.
            for (Exception current = error; current != null; current = current.InnerException) {
                if (current is System.Net.WebException || current is System.Net.Sockets.SocketException || current is IOException)
                    return true;
            }
            return false;
        }

        // Every reason reaching the user starts with "دانلود", whichever backend produced it.
        private static string Reason(Exception error) {
            string text = UnifiedUpdate.DescribeFailure(error);
            // A description that already starts with the prefix passes through unchanged; any
            // other text gets the generic download-failure prefix in front of it.
            return text.StartsWith("دانلود") ? text : "دانلود فایل نصب انجام نشد: " + text;
        }

        /// <summary>
        /// Runs one side stage. Any exception is caught, stored as a "stage: message" warning and
        /// logged with the type name of the innermost exception, and the caller continues.
        /// </summary>
        internal static void Optional(MilelixUpdateResult result, Action<string> log, string stage, Action step) {
            try { step(); }
            catch (Exception error) {
                // A stage that cannot run must not hide the result and the report.
                string reason = error.GetBaseException().Message;
                result.Warnings.Add(stage + ": " + reason);
                log("Optional stage failed and was skipped; stage=" + stage + "; type=" +
                    error.GetBaseException().GetType().Name + "; error=" + reason);
            }
        }

        /// <summary>
        /// Marks the run as failed and records the stage and reason. The message puts the stage
        /// label on its first line and the reason below it. The same object is returned so that
        /// callers can write return Fail(...).
        /// </summary>
        private static MilelixUpdateResult Fail(MilelixUpdateResult result, Action<string> log, string stage, string message) {
            result.Success = false;
            result.FailureStage = stage;
            result.FailureReason = message;
            result.Message = "نصب درسان‌دسک انجام نشد (مرحله: " + stage + ").\r\n" + message;
            log("Install stopped; stage=" + stage + "; reason=" + message);
            return result;
        }
    }
}
