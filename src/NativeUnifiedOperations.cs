/*
 * Implements the installer's operations against the local Windows install by handing each step to
 * static helpers and routing their output into one run log and the caller's progress and report
 * callbacks. Installed caches its detection result in lastState, and Check reads that cache, sets
 * the shared UnifiedUpdate edition flags and stores multiUser. SiteLatest then reads TargetX64 and
 * multiUser, so Check must run before it. Version and site requests are retried once in the other
 * transport mode on network failure, and the original mode is always put back. Each step reports a
 * fixed progress percentage; install and scan callbacks map their own 0–100 onto a slice of that
 * range.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrilaVia {
    /// <summary>
    /// Serves as the operations, site-source, extras and old-servers interface for the unified
    /// flow, with all state kept in the fields below.
    /// </summary>
    internal sealed class NativeUnifiedOperations : IUnifiedOperations, IUnifiedSiteSource, IUnifiedExtras, IUnifiedOldServers {
        public ExtraOutcome FixOldServers() {
            progress(51, "بررسی نشانی سرورهای ذخیره\u200Cشده");
            return MilelixOldServers.Fix(new NativeEchoOps(t => Log("Old servers | " + t), "OldServers"));
        }

        public ExtraOutcome FixOldCopies() {
            progress(49, "بررسی نسخهٔ دوم dalmeza\u200Cدسک");
            return MilelixOldCopies.Fix(new NativeOldCopyOps(t => Log("Old copies | " + t)));
        }

        public ExtraOutcome FixServerReach() {
            progress(52, "بررسی دسترسی به سرورهای dalmeza");
            return MilelixServerReachFix.Run(t => Log("Server reach | " + t), () => MilelixDataFiles.NewPrivateFolder("ServerReach", null));
        }

        public ExtraOutcome FixEcho() {
            progress(58, "بررسی کاهش پژواک صدای تماس");
            return MilelixEchoOption.Fix(new NativeEchoOps(t => Log("Echo | " + t), "EchoOption"));
        }

        /// <summary>
        /// Receives stage, status and detail; Report writes the same triple to the log before
        /// calling it.
        /// </summary>
        private readonly Action<string, string, string> report;
        private readonly Func<bool, InstallChoice> confirm;
        /// <summary>
        /// Set only by Installed; Check reuses it so detection runs at most once unless Installed
        /// is called again.
        /// </summary>
        private InstalledState lastState;
        private readonly Action<int, string> progress;
        private readonly string log;
        /// <summary>
        /// Written by Check and read by SiteLatest to pick the multi-user package.
        /// </summary>
        private bool multiUser;

        internal NativeUnifiedOperations(Func<bool, InstallChoice> confirm, Action<string, string, string> report, Action<int, string> progress, string log) {
            this.confirm = confirm;
            this.report = report;
            this.progress = progress;
            this.log = log;
        }

        public InstalledState Installed() {
            // Stores the detection result as well as returning it, which primes the cache that
            // Check relies on.
            return lastState = UnifiedInstalled.DetectNative(t => Log(t));
        }

        public InstallChoice ConfirmInstall(bool installed) {
            // With no confirm callback the answer is NoUser, so a headless run never gets a real
            // choice.
            var choice = confirm == null ? InstallChoice.NoUser : confirm(installed);
            Log("Install question (installed=" + installed + "): " + choice);
            return choice;
        }

        public string UnconfirmedInstall() {
            return UnifiedReinstallGuard.Read();
        }

        public void RememberUnconfirmedInstall(string version) {
            UnifiedReinstallGuard.Write(version);
            Log("Unconfirmed-install marker: " + (version ?? "cleared"));
        }

        public MaintenanceResult ConfigureDns() {
            progress(8, "بررسی خودکار اتصال");
            return UnifiedDns.Configure(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Report);
        }

        public MaintenanceResult PrepareClock() {
            progress(3, "بررسی ساعت ویندوز");
            return UnifiedClock.Ensure(false);
        }

        public void WaitRetry() {
            Thread.Sleep(800);
        }

        public UnifiedVersionResponse Check(string version) {
            progress(20, "بررسی نسخه از سرور dalmeza");
            var state = lastState ?? Installed();
            var exe = state.Executable;
            var x64 = UnifiedUpdate.PackageX64(UnifiedUpdate.ExecutableIs64(exe), Environment.Is64BitOperatingSystem);
            UnifiedUpdate.TargetX64 = x64;
            // The multi-user registry value is read only for an existing install; a fresh install
            // always leaves multiUser false.
            var multiUserRaw = state.Installed ? UnifiedSiteUpdate.ReadMultiUserValue() : null;
            multiUser = state.Installed && UnifiedSiteUpdate.MultiUserFromRegistry(multiUserRaw, UnifiedUpdate.ServerOs());
            // Worked cases: not installed on a server OS gives Allow true and Require false;
            // installed multi-user gives both true; installed single-user gives both false.
            UnifiedUpdate.AllowServerEdition = !state.Installed && UnifiedUpdate.ServerOs() || multiUser;
            UnifiedUpdate.RequireServerEdition = multiUser;
            Log("Update edition: " + (x64 ? "x86_64" : "x86") + (exe == null ? " (not installed, from Windows)" : " (from installed exe)")
                + "; multiUser=" + multiUser + " (multi_user_ids=" + (multiUserRaw ?? "-") + "); serverOs=" + UnifiedUpdate.ServerOs()
                + "; endpoint=" + UnifiedUpdate.Endpoint);
            return CheckBothModes(UnifiedUpdate.Request(version, Environment.OSVersion.Version.ToString(), x64));
        }

        public SiteRelease SiteLatest() {
            progress(22, "بررسی آخرین نسخهٔ منتشرشده روی سایت dalmeza");
            // Falls back to the OS bitness when Check has not set TargetX64.
            var x64 = UnifiedUpdate.TargetX64 ?? Environment.Is64BitOperatingSystem;
            var path = UnifiedSiteUpdate.Link(x64, multiUser);
            if (path == null) {
                Log("Site version: no published package for " + (x64 ? "x86_64" : "x86") + (multiUser ? " multi-user" : ""));
                return null;
            }
            // Builds a new transport for each request; redirects are not followed.
            Func<string, InstallerHttpResponse> open = address => new InstallerHttpTransport(8000).OpenWithoutRedirect(address);
            SiteRelease release;
            try {
                release = UnifiedSiteUpdate.Discover(open, x64, multiUser);
            } catch (Exception first) when (UnifiedDirect.Configured && UnifiedSiteUpdate.Network(first)) {
                var direct = UnifiedDirect.Enabled;
                Log("Site version request failed (" + (direct ? "direct" : "system") + "): " + first.GetBaseException().Message
                    + "; retrying in the other mode.");
                try {
                    UnifiedDirect.Set(!direct);
                    release = UnifiedSiteUpdate.Discover(open, x64, multiUser);
                } catch (Exception) {
                    // If the retry also fails, the caller sees the first error, not the retry's.
                    throw first;
                } finally {
                    // Restores the original mode whether the retry succeeded or not, so the switch
                    // never outlives this call.
                    UnifiedDirect.Set(direct);
                }
            }
            Log("Site version: " + path + " -> " + (release == null ? "no usable answer" : release.Version + " " + release.Url));
            return release;
        }

        public EditionVerdict Edition() {
            var facts = UnifiedEdition.Gather();
            Log("Edition: " + UnifiedEdition.Describe(facts));
            return UnifiedEdition.Decide(facts);
        }

        public UnifiedVersionResponse Check64(string version) {
            progress(20, "دریافت نشانی نسخهٔ ۶۴ بیتی از سرور dalmeza");
            // Forces the 64-bit package and clears both server-edition flags that Check may have
            // set, so this request asks for the plain x86_64 edition.
            UnifiedUpdate.TargetX64 = true;
            UnifiedUpdate.AllowServerEdition = false;
            UnifiedUpdate.RequireServerEdition = false;
            Log("Switch to 64-bit: version request arch=x86_64; endpoint=" + UnifiedUpdate.Endpoint);
            return CheckBothModes(UnifiedUpdate.Request(version, Environment.OSVersion.Version.ToString(), true));
        }

        /// <summary>
        /// Sends the request once and, for a WebException or IOException, retries once in the other
        /// transport mode; data and clock-skew errors are excluded and surface at once.
        /// </summary>
        private UnifiedVersionResponse CheckBothModes(UnifiedVersionRequest request) {
            try {
                return UnifiedUpdate.Check(request);
            } catch (Exception first) when (UnifiedDirect.Configured
                                            && !(first is InvalidDataException)
                                            && !(first is UnifiedClockSkewException)
                                            && (first is WebException || first is IOException)) {
                var direct = UnifiedDirect.Enabled;
                Log("Version request failed (" + (direct ? "direct" : "system") + "): " + first.GetBaseException().Message
                    + "; retrying in the other mode.");
                try {
                    UnifiedDirect.Set(!direct);
                    return UnifiedUpdate.Check(request);
                } catch (Exception) {
                    throw first;
                } finally {
                    UnifiedDirect.Set(direct);
                }
            }
        }

        public MilelixUpdateResult Install64(string current, UnifiedVersionResponse response) {
            // Resets the shared edition flags before planning so the plan targets the plain 64-bit
            // package regardless of earlier Check calls.
            UnifiedUpdate.TargetX64 = true;
            UnifiedUpdate.AllowServerEdition = false;
            UnifiedUpdate.RequireServerEdition = false;
            MilelixUpdatePlan plan;
            try {
                plan = UnifiedUpdate.CreatePlan(current, response);
            } catch (Exception ex) {
                // A rejected plan becomes a failed result rather than an exception, so the caller
                // can show the message and stage.
                return new MilelixUpdateResult { Message = "نشانی بستهٔ ۶۴ بیتی پذیرفته نشد: " + ex.GetBaseException().Message, FailureStage = "آماده\u200Cسازی نصب" };
            }
            using (MilelixSelfStops.Scope("install-x64")) {
                // Maps install progress 0–100 onto 25–85; for example p = 50 gives 25 + 3000/100 =
                // 55.
                return UnifiedInstall.Run(new NativeInstallSteps(plan, (p, text) => progress(25 + p * 60 / 100, text), t => Log(t), true));
            }
        }

        public MilelixUpdateResult Install(string current, UnifiedVersionResponse response) {
            MilelixUpdatePlan plan;
            try {
                plan = UnifiedUpdate.CreatePlan(current, response);
            } catch (Exception ex) {
                var refused = new MilelixUpdateResult { Message = "نشانی فایل نصب پذیرفته نشد: " + ex.GetBaseException().Message, FailureStage = "آماده\u200Cسازی نصب" };
                Log("Install refused: " + refused.Message);
                return refused;
            }
            using (MilelixSelfStops.Scope("install")) {
                // Maps install progress onto 25–60; for example p = 50 gives 25 + 1750/100 = 42 by
                // integer division.
                return UnifiedInstall.Run(new NativeInstallSteps(plan, (p, text) => progress(25 + p * 35 / 100, text), t => Log(t), false));
            }
        }

        public DiagnosticRun Scan() {
            // Maps scan progress onto 60–85 and reports each finished diagnostic row as it
            // arrives.
            return new DiagnosticEngine().Run((p, text, row) => {
                progress(60 + p * 25 / 100, text);
                if (row != null) Report(row.Title, row.Status, UnifiedReport.Detail(row));
            });
        }

        public MaintenanceResult RepairTime() {
            return UnifiedClock.Ensure(true);
        }

        public bool ServerOs() {
            return UnifiedUpdate.ServerOs();
        }

        public MaintenanceResult FixFirewall() {
            progress(52, "بررسی فایروال ویندوز");
            return UnifiedFirewall.EnsureNative(t => Log(t));
        }

        public MaintenanceResult CleanLeftovers() {
            progress(50, "بررسی ردپای نسخه\u200Cهای قدیمی");
            return UnifiedLeftovers.CleanNative(t => Log(t));
        }

        public WrongCardOutcome FixWrongCard() {
            progress(53, "بررسی اتصال سرویس dalmeza\u200Cدسک به سرور");
            return MilelixWrongCard.Run(new NativeWrongCardOps(t => Log("Wrong card | " + t)));
        }

        public MilelixFinishOutcome Finish() {
            progress(55, "اصلاح سرویس و اجرای dalmeza\u200Cدسک");
            var ops = new NativeMilelixFinishOperations(true);
            var outcome = MilelixFinishStep.Run(ops, true);
            // Copies every line of the finish outcome into the run log before returning it.
            foreach (var line in outcome.Lines) Log(line);
            return outcome;
        }

        public void Report(string stage, string status, string detail) {
            Log(stage + " | " + status + " | " + detail);
            // Calls the report callback without a null check, so the constructor must be given
            // one.
            report(stage, status, detail);
        }

        private void Log(string text) {
            // Appends to the log path given at construction.
            UnifiedRunLog.Append(log, text);
        }
    }
}
