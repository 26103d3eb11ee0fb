/*
 * Runs one maintenance pass through an IUnifiedOperations implementation and gathers what each
 * step reports into a UnifiedOutcome. Run sets the clock and, unless the user opted out, DNS. It
 * then reads the installed version, asks the server for a release (adding a published site release
 * when ops also supplies one), and installs when needed. Cleanup, firewall, optional extra and
 * wrong-card repairs follow, then a finish step and a diagnostic scan. SwitchTo64 is a shorter
 * path that replaces the program with a 64-bit package. RunRepair, RunExtra, RunWrongCard and Warn
 * turn each step's result or exception into outcome entries plus a Report call, so a failing step
 * does not stop the steps after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PrilaVia
{
    static class UnifiedFlow
    {
        /// <summary>
        /// Stage label for the warning raised when the server's announced release is older than the
        /// version it is compared against. It is internal so code outside this class can match that
        /// stage.
        /// </summary>
        internal const string ServerOlderStage = "سرور به\u200Cروزرسانی";

        // Machine-wide mutex: only one maintenance operation runs at a time.
        internal static T Exclusive<T>(Func<T> operation)
        {
            // The Global\ prefix makes the mutex visible across all sessions on the machine.
            // Passing false means creating it does not take ownership, so WaitOne decides who
            // runs.
            using (var mutex = new Mutex(false, @"Global\MilelixUnifiedMaintenance"))
            {
                bool acquired;
                // A zero timeout polls instead of waiting, so a second caller fails at once rather
                // than queuing. AbandonedMutexException means the previous owner exited without
                // releasing, and the wait still grants ownership to this thread, so it counts as
                // acquired.
                try { acquired = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                // Reached only when another holder owns the mutex. The caller gets an IOException,
                // and operation is never invoked.
                if (!acquired) throw new IOException("یک عملیات آوند دیگر در حال اجراست؛ پس از پایان آن دوباره تلاش کنید.");
                // ReleaseMutex is reached only after ownership was gained on this thread. Any
                // exception from operation still propagates, after the release.
                try { return operation(); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Convenience overload that passes the value of UnifiedDns.SkipByUser as the skipDns flag.
        /// </summary>
        internal static UnifiedOutcome Run(IUnifiedOperations ops)
        {
            return Run(ops, UnifiedDns.SkipByUser);
        }

        /// <summary>
        /// Builds the user message for a machine where Windows lists the program as installed but
        /// its file is missing from the install folder. The broken value is placed inside
        /// guillemets.
        /// </summary>
        internal static string BrokenNotice(string broken)
        {
            return "ویندوز «" + broken + "» را نصب\u200Cشده می\u200Cشناسد، ولی فایل برنامه در پوشهٔ نصب نیست (نصب نیمه\u200Cکاره)؛ آخرین نسخه دوباره نصب می\u200Cشود و ثبت ناقص قبلی در صورت نیاز پس از پشتیبان\u200Cگیری پاک می\u200Cشود.";
        }

        // DNS is skipped only when the user asked — recorded, never silent.
        internal static bool DnsStepRuns(UnifiedOutcome result, bool skipDns, Action<string, string, string> report)
        {
            // When DNS is not skipped, nothing is recorded here and the caller runs the DNS
            // repair. A skip is written both as a note and as an info report, so it appears in the
            // outcome instead of passing silently.
            if (!skipDns) return true;
            const string notice = "به انتخاب کاربر («DNS تغییر نکند»)، هیچ بررسی، آزمون، تغییر یا بازگردانی روی DNS انجام نشد.";
            result.Notes.Add("اتصال و DNS: " + notice);
            report("اتصال و DNS", "اطلاع", notice);
            return false;
        }

        internal static UnifiedOutcome Run(IUnifiedOperations ops, bool skipDns)
        {
            var result = new UnifiedOutcome();
            // Becomes true only while a forced, fresh or broken install is under way. If an
            // exception escapes during that window, the outer catch marks the outcome Blocked;
            // otherwise Blocked stays false.
            var blocking = false;
            // Describes the tool's direct-connection setting when it is configured. The same
            // description is added as a note at every exit from Run.
            if (UnifiedDirect.Configured) ops.Report("اتصال ابزار", "اطلاع", UnifiedDirect.Describe());
            try
            {
                // Time first: clock skew breaks the TLS check against the server.
                RunRepair(result, ops, "clock", "ساعت ویندوز", ops.PrepareClock);
                // The DNS step runs after the clock step, and only when DnsStepRuns returns true.
                if (DnsStepRuns(result, skipDns, ops.Report)) RunRepair(result, ops, "dns", "اتصال و DNS", ops.ConfigureDns);

                ops.Report("شناسایی", "در حال بررسی", "خواندن نسخهٔ آوند\u200Cدسکِ نصب\u200Cشده");
                InstalledState found = null;
                // A failure to read the installed state is reported as information rather than
                // ending the pass. It is then replaced by an empty InstalledState, so the pass
                // goes on with whatever version that state holds.
                try { found = ops.Installed(); }
                catch (Exception ex) { ops.Report("شناسایی", "اطلاع", ex.GetBaseException().Message); }
                if (found == null) found = new InstalledState();
                result.CurrentVersion = found.Version;

                // Fresh means no version string was read. Broken requires both a version and a
                // non-blank Broken value; for example, Version "1.4" with Broken naming a missing
                // file gives broken = true, fresh = false.
                var fresh = string.IsNullOrWhiteSpace(result.CurrentVersion);
                var broken = !fresh && !string.IsNullOrWhiteSpace(found.Broken);
                // No installed version found: ask whether to install (default Install). CheckOnly, also when the
                // answer cannot be read, keeps the remaining checks, records a note and skips the server check and
                // install. Safety fixes below always still run.
                var freshChoice = InstallChoice.Install;
                // When a version was read, the else branch clears any leftover unconfirmed-install
                // stamp and ignores errors. The replay guard only matters while no version is
                // detected.
                if (fresh)
                {
                    // The flag passed to ConfirmInstall tells whether Windows lists the program as
                    // installed. Any failure to get an answer falls back to CheckOnly, so no
                    // install happens without a readable choice.
                    try { freshChoice = ops.ConfirmInstall(found.Installed); }
                    catch (Exception ex) { freshChoice = InstallChoice.CheckOnly; ops.Report("شناسایی", "اطلاع", ex.GetBaseException().Message); }
                }
                else
                    try { if (ops.UnconfirmedInstall() != null) ops.RememberUnconfirmedInstall(null); } catch (Exception) { }
                UnifiedVersionResponse release = null;
                // CheckOnly leaves release null, so the server query and the whole install block
                // are skipped. The later repairs and the scan still run.
                if (fresh && freshChoice == InstallChoice.CheckOnly)
                {
                    var line = found.Installed
                        ? "نسخهٔ آوند\u200Cدسکِ نصب\u200Cشده شناسایی نشد و به انتخاب شما دوباره نصب نشد؛ بقیهٔ بررسی\u200Cها انجام شد."
                        : "آوند\u200Cدسک نصب نیست و به انتخاب شما نصب نشد؛ بقیهٔ بررسی\u200Cها انجام شد.";
                    result.Notes.Add("شناسایی: " + line);
                    ops.Report("شناسایی", "اطلاع", line);
                }
                else
                {
                    string lookup;
                    if (fresh)
                    {
                        // A fresh machine has no version, so the lookup uses "0.0.0" in place of a
                        // real version.
                        lookup = "0.0.0";
                        ops.Report("شناسایی", "اطلاع", found.Installed
                            ? "نسخهٔ آوند\u200Cدسکِ نصب\u200Cشده شناسایی نشد؛ آخرین نسخه از سرور آوند دریافت و نصب می\u200Cشود."
                            : "آوند\u200Cدسک روی این رایانه نصب نیست؛ آخرین نسخه از سرور آوند دریافت و نصب می\u200Cشود.");
                    }
                    else
                    {
                        // The normalized version is written back before the query. The lookup, the
                        // report and every later comparison then use the same form.
                        result.CurrentVersion = UnifiedUpdate.NormalizeVersion(result.CurrentVersion);
                        lookup = MilelixRepairRelease.Query(false, broken, result.CurrentVersion);
                        ops.Report("شناسایی", "انجام شد", "نسخه آوند\u200Cدسک: " + result.CurrentVersion);
                        if (broken) ops.Report("شناسایی", "اطلاع", BrokenNotice(found.Broken));
                    }
                    // At most two attempts. On the first failure, a clock-skew error runs
                    // RepairTime and retries, and a transient error waits and retries. Any other
                    // error, or a second failure, adds one warning and leaves release null.
                    // Example: skew, then success, gives a release after one time repair.
                    for (var attempt = 0; attempt < 2; attempt++)
                    {
                        try { release = ops.Check(lookup); break; }
                        catch (Exception ex)
                        {
                            if (attempt == 0 && ex is UnifiedClockSkewException)
                            {
                                RunRepair(result, ops, "clock", "ساعت ویندوز", ops.RepairTime);
                                continue;
                            }
                            if (attempt == 0 && UnifiedUpdate.IsTransient(ex))
                            {
                                ops.Report("به\u200Cروزرسانی", "تلاش دوباره", "خطای موقت ارتباط؛ یک بار دیگر خودکار بررسی می\u200Cشود.");
                                ops.WaitRetry();
                                continue;
                            }
                            // The warning wording depends on the case: fresh with Windows listing
                            // the program, fresh without it, or an ordinary update check.
                            Warn(result, ops, "به\u200Cروزرسانی", (fresh ? (found.Installed ? "نسخهٔ آوند\u200Cدسک شناسایی نشد و دریافت آخرین نسخه ممکن نشد: " : "آوند\u200Cدسک نصب نیست و دریافت آخرین نسخه ممکن نشد: ") : "بررسی به\u200Cروزرسانی کامل نشد: ") + UnifiedUpdate.DescribeFailure(ex));
                            break;
                        }
                    }
                    // Replay guard: if the build stamped earlier is offered again while still no version is detected,
                    // skip it rather than starting the same installer again this pass.
                    if (release != null && fresh && freshChoice == InstallChoice.NoUser)
                    {
                        // A failure reading the stamp leaves it null, and
                        // UnifiedReinstallGuard.Allows then decides with no stamp.
                        string stamped = null;
                        try { stamped = ops.UnconfirmedInstall(); } catch (Exception) { }
                        if (!UnifiedReinstallGuard.Allows(stamped, release.version))
                        {
                            Warn(result, ops, "به\u200Cروزرسانی", "نسخهٔ " + stamped + " پیش\u200Cتر نصب شد، ولی نسخهٔ نصب\u200Cشده هنوز شناسایی نمی\u200Cشود؛ برای جلوگیری از نصب پیاپی، دوباره نصب نشد. پشتیبانی آوند را در جریان بگذارید.");
                            // The offered version is still recorded as available even though
                            // release is cleared, so the outcome shows what was declined.
                            result.AvailableVersion = release.version;
                            release = null;
                        }
                    }
                    // A broken install may need a different repair package; a normal install may
                    // be offered a newer site release. A fresh install keeps the server answer
                    // unchanged.
                    if (broken) release = RepairRelease(result, ops, result.CurrentVersion, release);
                    else if (!fresh) release = WithSiteRelease(result, ops, result.CurrentVersion, release);
                }

                if (release != null)
                {
                    result.AvailableVersion = release.version;
                    // A brand-new install always runs the full installer; a broken one runs it again to mend the files.
                    var compareAs = fresh || broken ? "0.0.0" : result.CurrentVersion;
                    // Example: installed "2.0" with release "2.1" compares "2.0" and may install,
                    // while a fresh or broken machine compares "0.0.0" and so runs the installer
                    // for any release NeedsUpdate accepts.
                    if (UnifiedUpdate.NeedsUpdate(compareAs, release))
                    {
                        // Marks this install as blocking for the outer catch if it throws. A
                        // failed install sets Blocked directly further down instead.
                        blocking = release.is_force || fresh || broken;
                        ops.Report("به\u200Cروزرسانی", "در حال نصب", "نسخه " + release.version + (fresh ? " • نصب تازه" : broken ? " • نصب دوباره (نصب ناقص)" : blocking ? " • الزامی" : "") + (release.FromSite ? " • از سایت آوند" : ""));
                        var install = ops.Install(compareAs, release);
                        if (!string.IsNullOrEmpty(install.PackageChecks)) result.Notes.Add("نصب: " + install.PackageChecks);
                        // A site package whose installer never started is reported as not installed and does not block.
                        var falseSuccess = !install.Success && release.FromSite && !install.InstallStarted;
                        // Only a site package whose installer never started takes this path. The
                        // pass continues to the repairs with a warning instead of failing.
                        if (falseSuccess)
                        {
                            blocking = false;
                            Warn(result, ops, "به\u200Cروزرسانی", UnifiedSiteUpdate.NotInstalled(release.version, string.IsNullOrEmpty(install.FailureReason) ? install.Message : install.FailureReason));
                        }
                        else
                        {
                            // The server-edition note is looked up only after a successful
                            // install, using the server OS, the fresh flag and the package url.
                            var edition = install.Success ? UnifiedUpdate.ServerEditionNote(ops.ServerOs(), fresh, release.url) : null;
                            if (edition != null) { result.Notes.Add("نصب: " + edition); ops.Report("نسخهٔ ویندوز", "اطلاع", edition); }
                            foreach (var step in install.Warnings) Warn(result, ops, "نصب (مرحلهٔ جانبی)", step);
                            foreach (var step in install.Hints) Warn(result, ops, "نصب", step);
                            // The rescue note is reported only after a successful install.
                            if (install.Success && !string.IsNullOrEmpty(install.RescueNote)) Warn(result, ops, "نصب", install.RescueNote);
                            // A failed install ends the pass early: Blocked is set, Completed
                            // stays false, and the later repairs and the finish step are skipped.
                            // A fresh machine is still scanned first.
                            if (!install.Success)
                            {
                                result.Blocked = true;
                                result.Error = install.Message;
                                result.TopNotice = install.TopNotice;
                                ops.Report("نصب", "ناموفق", install.Message);
                                // Fresh install failed: still scan the machine before the early return.
                                if (fresh) { try { result.Scan = ScanWithRepairs(result, ops); } catch (Exception ex) { Warn(result, ops, "بررسی نهایی", ex.GetBaseException().Message); } }
                                if (UnifiedDirect.Configured) result.Notes.Add("اتصال ابزار: " + UnifiedDirect.Describe());
                                return result;
                            }
                            result.RestartRequired = install.RestartRequired;
                            // A pending restart also ends the pass, marked Completed, before the
                            // remaining repairs and the scan, since the new build is not yet the
                            // one running.
                            if (result.RestartRequired)
                            {
                                // The build is on disk (restart pending): stamp it so no unattended pass replays it while the old
                                // version is still what is detected. Nothing is stamped on install failure.
                                try { if (fresh) ops.RememberUnconfirmedInstall(release.version); } catch (Exception) { }
                                result.Completed = true;
                                if (UnifiedDirect.Configured) result.Notes.Add("اتصال ابزار: " + UnifiedDirect.Describe());
                                return result;
                            }
                            var installed = (string)null;
                            try
                            {
                                // Reads the version again to confirm what the installer left on
                                // disk. A null state or a read failure leaves installed null.
                                var state = ops.Installed();
                                installed = state == null ? null : state.Version;
                            }
                            catch (Exception ex) { Warn(result, ops, "به\u200Cروزرسانی", "خواندن نسخه پس از نصب ممکن نشد: " + ex.GetBaseException().Message); }
                            // The install itself has ended, so any later exception no longer marks
                            // the outcome Blocked.
                            blocking = false;
                            // Stamp this exact build if nothing better reads now (replay guard for the next launch); clear the
                            // stamp once the installed version is readable.
                            try { if (fresh) ops.RememberUnconfirmedInstall(installed == null ? release.version : null); } catch (Exception) { }
                            // Example: release "2.1" with "2.0" read back gives a mismatch warning
                            // and the old current version stays. "2.1" or higher is accepted,
                            // becomes CurrentVersion and counts as a repair.
                            if (installed == null || UnifiedUpdate.ParseVersion(installed) < UnifiedUpdate.ParseVersion(release.version))
                                Warn(result, ops, "به\u200Cروزرسانی", "نصب\u200Cکننده موفق پایان یافت، ولی نسخهٔ نصب\u200Cشده (" + (installed ?? "خوانده نشد") + ") با نسخهٔ اعلام\u200Cشدهٔ " + (release.FromSite ? "سایت" : "سرور") + " (" + release.version + ") تطبیق ندارد؛ بقیهٔ مراحل ادامه یافت.");
                            else
                            {
                                result.CurrentVersion = installed;
                                result.Repairs.Add("نصب و تأیید نسخه " + installed);
                                ops.Report("به\u200Cروزرسانی", "انجام شد", "نصب نسخه " + installed + " تأیید شد.");
                            }
                        }
                    }
                    else if (UnifiedUpdate.ParseVersion(release.version) < UnifiedUpdate.ParseVersion(compareAs))
                    {
                        // The server offered a version below compareAs. Nothing is installed, and
                        // a warning under ServerOlderStage explains the mismatch.
                        Warn(result, ops, ServerOlderStage, ServerOlderMessage(release.version, compareAs));
                    }
                    else
                    {
                        // Reached when the release is neither newer nor older by these checks, so
                        // the install counts as healthy.
                        result.Healthy.Add("نسخه نصب\u200Cشده با نسخه اعلام\u200Cشده سرور یکسان است.");
                        ops.Report("به\u200Cروزرسانی", "سالم", "نسخه نصب\u200Cشده با نسخه اعلام\u200Cشده سرور یکسان است.");
                    }
                }

                // The old-copies, server-reach and echo steps run only when ops also implements
                // IUnifiedExtras. The old-servers step needs IUnifiedOldServers.
                var extras = ops as IUnifiedExtras;
                // Order after the install step: old copies, leftovers, firewall, old servers,
                // server reach, wrong card, finish, then echo. Each step's failure is recorded
                // without stopping the next.
                if (extras != null) RunExtra(result, ops, "old-copies", "دو نسخهٔ آوند\u200Cدسک روی یک رایانه", extras.FixOldCopies);
                RunRepair(result, ops, "leftovers", "نسخه\u200Cهای قدیمی", ops.CleanLeftovers);
                RunRepair(result, ops, "firewall", "فایروال ویندوز", ops.FixFirewall);
                var oldServers = ops as IUnifiedOldServers;
                if (oldServers != null) RunExtra(result, ops, "old-servers", "سرورهای ذخیره\u200Cشده قدیمی", oldServers.FixOldServers);
                if (extras != null) RunExtra(result, ops, "server-reach", "دسترسی به سرورهای آوند\u200Cدسک", extras.FixServerReach);
                RunWrongCard(result, ops);
                // The finish summary counts as healthy only when Finish reports the program
                // installed and not needing attention; otherwise it becomes a warning.
                try { var fin = ops.Finish(); ops.Report("سرویس و اجرا", fin.Installed && !fin.NeedsAttention ? "انجام شد" : "نیازمند بررسی", fin.Summary);
                    if (!fin.Installed || fin.NeedsAttention) Warn(result, ops, "سرویس و اجرا", fin.Summary); else result.Healthy.Add(fin.Summary); }
                catch (Exception ex) { Warn(result, ops, "سرویس و اجرا", ex.GetBaseException().Message); }
                if (extras != null) RunExtra(result, ops, "echo", "کاهش پژواک صدا", extras.FixEcho);
                // Final scan, with this pass's repairs handed to the diagnostic engine. An
                // exception here is a warning and leaves Scan null.
                try { result.Scan = ScanWithRepairs(result, ops); } catch (Exception ex) { Warn(result, ops, "بررسی نهایی", ex.GetBaseException().Message); }
                // With no scan there is no clock result to check and no results to copy, so the
                // pass ends here as Completed.
                if (result.Scan == null) { result.Completed = true; if (UnifiedDirect.Configured) result.Notes.Add("اتصال ابزار: " + UnifiedDirect.Describe()); return result; }
                // Re-check only on genuine large skew; a probe that merely failed must not trigger another resync pass.
                if (result.Scan.ClockVerification != null && result.Scan.ClockVerification.State == TimeVerificationState.OffsetTooLarge)
                {
                    // Runs RepairTime again, still keyed "clock", so a success clears any earlier
                    // clock warning.
                    RunRepair(result, ops, "clock", "ساعت ویندوز", ops.RepairTime);
                    // A rescan that gives no scan keeps the first one.
                    try { result.Scan = ScanWithRepairs(result, ops) ?? result.Scan; } catch (Exception ex) { Warn(result, ops, "بررسی نهایی", ex.GetBaseException().Message); }
                }
                // A verified clock in the scan drops any "clock" warning left by an earlier failed
                // repair, since the scan shows the time is now right.
                if (result.Scan.ClockVerification != null && result.Scan.ClockVerification.State == TimeVerificationState.Verified)
                    result.RepairWarnings.Remove("clock");
                // Every scan result at level Ok is copied into Healthy as "Title: Finding".
                result.Healthy.AddRange(result.Scan.Results.Where(r => r.Level == DiagnosticLevel.Ok).Select(r => r.Title + ": " + r.Finding));
                result.Notes.AddRange(IncomingNotes(result.Scan));
                result.Completed = true;
            }
            catch (Exception ex)
            {
                // Any exception escaping the steps lands here. Completed stays false, and Blocked
                // is true only if the exception came during a blocking install.
                result.Error = ex.GetBaseException().Message;
                result.Blocked = blocking;
                ops.Report("عملیات", "ناموفق", result.Error);
            }
            if (UnifiedDirect.Configured) result.Notes.Add("اتصال ابزار: " + UnifiedDirect.Describe());
            return result;
        }

        /// <summary>
        /// Installs the 64-bit edition over the current one. Finish always runs afterwards except
        /// when no switch is offered. The edition is checked again only after an install with no
        /// error and no restart. Completed means no error, whatever warnings were added.
        /// </summary>
        internal static UnifiedOutcome SwitchTo64(IUnifiedOperations ops)
        {
            var result = new UnifiedOutcome();
            try
            {
                var verdict = ops.Edition();
                ops.Report("نسخهٔ ۶۴ بیتی", verdict.Offer ? "در حال بررسی" : "سالم", verdict.Message);
                // With no switch offered, the method returns from inside the try, so Finish and
                // the later checks are not run.
                if (!verdict.Offer)
                {
                    result.Healthy.Add("نسخهٔ ۶۴ بیتی: " + verdict.Message);
                    result.Completed = true;
                    return result;
                }
                // Errors are ignored here, and a missing version becomes "0.0.0" when passed to
                // Install64.
                try { var found = ops.Installed(); if (found != null) result.CurrentVersion = found.Version; } catch (Exception) { }
                UnifiedVersionResponse release = null;
                // Same retry rules as Run, with a clock repair or a wait before the second
                // attempt. The transient retry is not reported, and the loop stops as soon as a
                // release arrives.
                for (var attempt = 0; attempt < 2 && release == null; attempt++)
                {
                    try { release = ops.Check64("0.0.0"); }
                    catch (Exception ex)
                    {
                        if (attempt == 0 && ex is UnifiedClockSkewException) { RunRepair(result, ops, "clock", "ساعت ویندوز", ops.RepairTime); continue; }
                        if (attempt == 0 && UnifiedUpdate.IsTransient(ex)) { ops.WaitRetry(); continue; }
                        result.Error = "دریافت نشانی نسخهٔ ۶۴ بیتی ممکن نشد: " + UnifiedUpdate.DescribeFailure(ex);
                        break;
                    }
                }
                // A release without a package url counts as an error and is dropped, so nothing is
                // installed.
                if (release != null && string.IsNullOrWhiteSpace(release.url))
                {
                    result.Error = "سرور به\u200Cروزرسانی لینک بستهٔ ۶۴ بیتی را برنگرداند.";
                    release = null;
                }
                if (release != null)
                {
                    ops.Report("نسخهٔ ۶۴ بیتی", "در حال نصب", "نصب نسخهٔ ۶۴ بیتی؛ شناسه و تنظیمات حفظ می\u200Cشوند.");
                    var install = ops.Install64(result.CurrentVersion ?? "0.0.0", release);
                    if (!string.IsNullOrEmpty(install.PackageChecks)) result.Notes.Add("نصب: " + install.PackageChecks);
                    foreach (var step in install.Warnings) Warn(result, ops, "نصب (مرحلهٔ جانبی)", step);
                    // Only Error is set on failure. The Finish call that follows still runs and
                    // may add its own warning.
                    if (!install.Success) result.Error = install.Message;
                    result.RestartRequired = install.RestartRequired;
                }
            }
            catch (Exception ex) { result.Error = ex.GetBaseException().Message; }
            // Finish still runs after a failed or restart-pending install; the edition is re-checked only after a clean install.
            try { var fin = ops.Finish(); ops.Report("سرویس و اجرا", fin.Installed && !fin.NeedsAttention ? "انجام شد" : "نیازمند بررسی", fin.Summary);
                if (!fin.Installed || fin.NeedsAttention) Warn(result, ops, "سرویس و اجرا", fin.Summary); else result.Healthy.Add(fin.Summary); }
            catch (Exception ex) { Warn(result, ops, "سرویس و اجرا", ex.GetBaseException().Message); }
            // After an error or a pending restart, the installed program cannot be judged, so the
            // edition is not checked again.
            if (string.IsNullOrEmpty(result.Error) && !result.RestartRequired)
            {
                EditionVerdict now = null;
                try { now = ops.Edition(); } catch (Exception ex) { Warn(result, ops, "نسخهٔ ۶۴ بیتی", "نصب\u200Cکننده پایان یافت، ولی ۶۴ بیتی بودن برنامهٔ نصب\u200Cشده بررسی نشد: " + ex.GetBaseException().Message); }
                // The edition still reading as 32-bit is only a warning. Completed depends on
                // Error alone, so it can still be true.
                if (now != null && now.Is32) Warn(result, ops, "نسخهٔ ۶۴ بیتی", "نصب\u200Cکننده پایان یافت، ولی برنامهٔ نصب\u200Cشده هنوز ۳۲ بیتی است: " + now.Message);
                else if (now != null) { result.Repairs.Add("نسخهٔ ۶۴ بیتی: نسخهٔ ۶۴ بیتی نصب شد. " + now.Message); ops.Report("نسخهٔ ۶۴ بیتی", "انجام شد", now.Message); }
                try { var state = ops.Installed(); if (state != null && state.Version != null) result.CurrentVersion = state.Version; } catch (Exception) { }
            }
            if (!string.IsNullOrEmpty(result.Error)) ops.Report("نسخهٔ ۶۴ بیتی", "ناموفق", result.Error);
            if (UnifiedDirect.Configured) result.Notes.Add("اتصال ابزار: " + UnifiedDirect.Describe());
            result.Completed = string.IsNullOrEmpty(result.Error);
            return result;
        }

        // A wrong-card repair that cannot finish its edit says it outright (negative path) and is never "handled".
        internal static void RunWrongCard(UnifiedOutcome result, IUnifiedOperations ops)
        {
            try
            {
                // A null outcome means there is nothing to record.
                var outcome = ops.FixWrongCard();
                if (outcome == null) return;
                // NotFound counts as healthy. Unrelated is only reported and leaves no entry in
                // the outcome. Fixed clears the "wrong-card" warning and counts as a repair. Any
                // other state stores a "wrong-card" warning.
                switch (outcome.State)
                {
                    case WrongCardState.NotFound: result.Healthy.Add("اتصال برنامه از کارت شبکهٔ نادرست: " + outcome.Message); ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "سالم", outcome.Message); break;
                    case WrongCardState.Unrelated: ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "اطلاع", outcome.Message); break;
                    case WrongCardState.Fixed:
                        result.RepairWarnings.Remove("wrong-card");
                        result.Repairs.Add("اتصال برنامه از کارت شبکهٔ نادرست: " + outcome.Message);
                        ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "اصلاح شد", outcome.Message);
                        break;
                    default: result.RepairWarnings["wrong-card"] = "اتصال برنامه از کارت شبکهٔ نادرست: " + outcome.Message; ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "نیازمند بررسی", outcome.Message); break;
                }
                // Edited adds a note whatever the state, including the settings backup folder when
                // one is given.
                if (outcome.Edited) { result.Notes.Add("اتصال برنامه از کارت شبکهٔ نادرست: گزینهٔ اینترنت مستقیم خاموش شد؛ در نسخهٔ 195 اصلاح می\u200Cشود" + (string.IsNullOrEmpty(outcome.BackupFolder) ? "" : " (پشتیبان تنظیمات: " + outcome.BackupFolder + ")")); ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "اطلاع", "گزینهٔ اینترنت مستقیم خاموش شد؛ در نسخهٔ 195 اصلاح می\u200Cشود"); }
            }
            catch (Exception ex) { result.RepairWarnings["wrong-card"] = "اتصال برنامه از کارت شبکهٔ نادرست: " + ex.GetBaseException().Message; ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "نیازمند بررسی", ex.GetBaseException().Message); }
        }

        /// <summary>
        /// When ops also implements IUnifiedSiteSource, the site's latest release is read and
        /// UnifiedSiteUpdate.Choose picks between it and the server answer. Invalid site data keeps
        /// the server answer. A site pick is announced. A server release whose edition does not fit
        /// this Windows, and that would otherwise update, becomes a warning and a null return, so
        /// nothing is installed.
        /// </summary>
        internal static UnifiedVersionResponse WithSiteRelease(UnifiedOutcome result, IUnifiedOperations ops, string current, UnifiedVersionResponse api)
        {
            var source = ops as IUnifiedSiteSource;
            // With no server answer there is no edition to reject, so the edition counts as
            // fitting.
            var editionOk = api == null || UnifiedUpdate.EditionFits(api.url);
            SiteRelease site = null;
            if (source != null) try { site = source.SiteLatest(); }
                catch (Exception ex) { ops.Report("به\u200Cروزرسانی", "اطلاع", "نسخهٔ منتشرشده روی سایت آوند خوانده نشد: " + UnifiedUpdate.DescribeFailure(ex)); }
            UnifiedVersionResponse chosen;
            try { chosen = UnifiedSiteUpdate.Choose(current, api, editionOk, site); }
            catch (InvalidDataException) { chosen = api; }
            if (chosen != null && chosen.FromSite)
            {
                var line = UnifiedSiteUpdate.Announcement(api, editionOk, chosen.version);
                result.Notes.Add("به\u200Cروزرسانی: " + line);
                ops.Report("به\u200Cروزرسانی", "اطلاع", line);
                return chosen;
            }
            // Server advertises an edition this Windows machine cannot use and the site has nothing newer: say so here
            // so the generic compare cannot doze off into "already up to date".
            if (chosen != null && !editionOk && UnifiedUpdate.NeedsUpdate(current, chosen))
            {
                // A null return skips Run's install block, while AvailableVersion still shows what
                // the server offered.
                result.AvailableVersion = chosen.version;
                Warn(result, ops, "به\u200Cروزرسانی", UnifiedSiteUpdate.EditionMismatch(chosen.version));
                return null;
            }
            return chosen;
        }

        /// <summary>
        /// Keeps the server release when it is usable to repair the installed version. Otherwise it
        /// tries a site release, with invalid site data treated as none. With neither, it warns
        /// with the reason and returns null, so Run installs nothing.
        /// </summary>
        internal static UnifiedVersionResponse RepairRelease(UnifiedOutcome result, IUnifiedOperations ops, string installed, UnifiedVersionResponse api)
        {
            if (MilelixRepairRelease.Usable(api, installed)) return api;
            var source = ops as IUnifiedSiteSource;
            SiteRelease site = null;
            if (source != null) try { site = source.SiteLatest(); }
                catch (Exception ex) { ops.Report("به\u200Cروزرسانی", "اطلاع", "نسخهٔ منتشرشده روی سایت آوند خوانده نشد: " + UnifiedUpdate.DescribeFailure(ex)); }
            UnifiedVersionResponse fallback = null;
            try { fallback = MilelixRepairRelease.FromSite(site, api, installed); }
            catch (InvalidDataException) { fallback = null; }
            if (fallback != null)
            {
                var line = MilelixRepairRelease.SiteLine(api, fallback.version);
                result.Notes.Add("به\u200Cروزرسانی: " + line);
                ops.Report("به\u200Cروزرسانی", "اطلاع", line);
                return fallback;
            }
            if (api != null) result.AvailableVersion = api.version;
            Warn(result, ops, "به\u200Cروزرسانی", MilelixRepairRelease.NoPackage(api, site, installed));
            return null;
        }

        /// <summary>
        /// Builds the warning text naming both the announced and the installed version.
        /// </summary>
        internal static string ServerOlderMessage(string announced, string installed)
        {
            return "سرور به\u200Cروزرسانی آوند نسخهٔ " + announced + " را آخرین نسخه اعلام می\u200Cکند که از نسخهٔ نصب\u200Cشده (" + installed + ") قدیمی\u200Cتر است؛ این ایراد سمت سرور آوند است. نسخهٔ پایین\u200Cتر نصب نشد و از این رایانه اقدامی لازم نیست.";
        }

        /// <summary>
        /// A null scan gives an empty list. Otherwise only Info results are kept whose title equals
        /// one exact label or starts with a fixed prefix, each formatted as "Title: Detail".
        /// </summary>
        internal static IEnumerable<string> IncomingNotes(DiagnosticRun scan)
        {
            if (scan == null) return new string[0];
            return scan.Results.Where(r => r.Level == DiagnosticLevel.Info && r.Title != null && (r.Title == "محدودیت\u200Cهای اتصال ورودی" || r.Title.StartsWith("محدودیت اتصال ورودی: ", StringComparison.Ordinal))).Select(r => r.Title + ": " + UnifiedReport.Detail(r)).ToList();
        }

        /// <summary>
        /// Re-scans with the repairs of this pass announced to the engine; the list is cleared after the call.
        /// </summary>
        static DiagnosticRun ScanWithRepairs(UnifiedOutcome result, IUnifiedOperations ops)
        {
            // The repair list goes through a static DiagnosticEngine field rather than a
            // parameter. Distinct collapses repeated lines, such as the same clock repair recorded
            // by both clock passes.
            DiagnosticEngine.RepairsBeforeScan = result.Repairs.Distinct().ToList();
            try { return ops.Scan(); }
            finally { DiagnosticEngine.RepairsBeforeScan = null; }
        }

        /// <summary>
        /// A null outcome or an empty message records nothing. Fixed clears the step's key and adds
        /// a repair, Healthy adds a healthy line, Attention stores a keyed warning, and any other
        /// state becomes a note. An exception is stored under the same key.
        /// </summary>
        internal static void RunExtra(UnifiedOutcome result, IUnifiedOperations ops, string key, string stage, Func<ExtraOutcome> operation)
        {
            try
            {
                var outcome = operation();
                if (outcome == null || string.IsNullOrEmpty(outcome.Message)) return;
                switch (outcome.State)
                {
                    case ExtraState.Fixed:
                        result.RepairWarnings.Remove(key);
                        result.Repairs.Add(stage + ": " + outcome.Message);
                        ops.Report(stage, "اصلاح شد", outcome.Message); break;
                    case ExtraState.Healthy:
                        result.Healthy.Add(stage + ": " + outcome.Message);
                        ops.Report(stage, "سالم", outcome.Message); break;
                    case ExtraState.Attention:
                        result.RepairWarnings[key] = stage + ": " + outcome.Message;
                        ops.Report(stage, "نیازمند بررسی", outcome.Message); break;
                    default:
                        result.Notes.Add(stage + ": " + outcome.Message);
                        ops.Report(stage, "اطلاع", outcome.Message); break;
                }
            }
            catch (Exception ex) { result.RepairWarnings[key] = stage + ": " + ex.GetBaseException().Message; ops.Report(stage, "نیازمند بررسی", ex.GetBaseException().Message); }
        }

        /// <summary>
        /// Warnings entries are not keyed, so unlike RepairWarnings no later success can remove
        /// them.
        /// </summary>
        static void Warn(UnifiedOutcome result, IUnifiedOperations ops, string stage, string message)
        {
            result.Warnings.Add(stage + ": " + message);
            ops.Report(stage, "نیازمند بررسی", message);
        }

        /// <summary>
        /// Maps the result to three outcomes. Success with Changed is reported as fixed and added
        /// to Repairs; success without Changed is reported healthy. A failure stores
        /// RepairWarnings[key]. Example: a failed "clock" repair followed later by a successful one
        /// leaves no clock warning.
        /// </summary>
        static void RunRepair(UnifiedOutcome result, IUnifiedOperations ops, string key, string stage, Func<MaintenanceResult> operation)
        {
            try
            {
                var outcome = operation();
                ops.Report(stage, outcome.Success ? (outcome.Changed ? "اصلاح شد" : "سالم") : "نیازمند بررسی", outcome.Message);
                if (!outcome.Success) result.RepairWarnings[key] = stage + ": " + outcome.Message;
                else
                {
                    result.RepairWarnings.Remove(key);
                    if (outcome.Changed) result.Repairs.Add(stage + ": " + outcome.Message);
                    else result.Healthy.Add(stage + ": " + outcome.Message);
                }
            }
            catch (Exception ex) { result.RepairWarnings[key] = stage + ": " + ex.GetBaseException().Message; ops.Report(stage, "نیازمند بررسی", ex.GetBaseException().Message); }
        }
    }
}
