/*
 * Runs a diagnostic scan of this PC and collects its rows into a DiagnosticRun. Run sets the
 * per-run state, reads the app's log tails into logText, then calls each check through Check.
 * Check turns a thrown exception into one Info row, and each row then passes through Add. Add can
 * downgrade log-derived faults that a repair of this pass already fixed, keeps titles unique and
 * reports progress. The order of checks matters: LoadLogs must fill logText first, and ReachRows
 * stores the probes that ReplyRows then reuses. Finally Package writes the log tails and a text
 * summary into a folder, redacts it, zips it and deletes the folder, while the static helpers
 * serve other steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    // The diagnostic scan of this PC, plus the command runner and install lookups the other steps share.
    internal sealed class DiagnosticEngine
    {
        /// <summary>
        /// Repairs made earlier in this pass, announced to the next scan; null when none. The
        /// unified flow sets it before Scan and clears it afterwards.
        /// </summary>
        internal static List<string> RepairsBeforeScan;

        /// <summary>
        /// Nothing is prepared here; Run sets the progress callback, the result holder and the
        /// repair list at the start of each scan.
        /// </summary>
        internal DiagnosticEngine() { }

        /// <summary>
        /// Runs every check; progress gets the percent (0..100), a status line and the finished
        /// row (null while a check is still running).
        /// </summary>
        internal DiagnosticRun Run(Action<int, string, DiagnosticResult> progress)
        {
            // A null callback becomes an empty delegate, so every report call below can be made
            // without a null check.
            report = progress ?? delegate { };
            run = new DiagnosticRun();
            // The static list is copied with blank entries dropped, so a later change to
            // RepairsBeforeScan does not affect this scan.
            repairs = (RepairsBeforeScan ?? new List<string>()).Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
            Log("Scan started; repairs before scan: " + repairs.Count);
            // If the stops cannot be read, spans keeps its initial empty list, and no log line is
            // then treated as caused by this tool.
            try { spans = MilelixSelfStops.Current(); }
            catch (Exception ex) { Log("Self stops unreadable: " + ex.GetBaseException().Message); }
            Log("Self stops: " + MilelixSelfStops.Describe(spans));
            // One instance is shared by ReachRows, LogRows, EchoRows and OldServerRows, and its
            // messages go into the scan log.
            echoOps = new NativeEchoOps(Log);
            report(2, "خواندن لاگ برنامه", null);
            // Logs are loaded before any check because ReachRows and LogRows read logText. logText
            // is assigned only after every file is read, so a failure leaves it empty and logError
            // explains why in the log row.
            try { LoadLogs(); }
            catch (Exception ex) { logError = ex.GetBaseException().Message; Log("App logs unreadable: " + logError); }

            // The percents rise with each check, and every row a check yields is reported at that
            // check's percent.
            Check(5, "بررسی ساعت ویندوز", ClockTitle, ClockRows);
            // This check must run before the reply probe: it stores the probes that ReplyRows
            // reuses, and if it throws, probes stays null.
            Check(15, "بررسی دسترسی به سرورهای درسان\u200Cدسک", MilelixServerReach.HealthyStage, ReachRows);
            Check(40, "آزمون پاسخ سرورهای شناسه", MilelixReplyProbe.Stage, ReplyRows);
            Check(50, "بررسی فیلتر، VPN و نرم\u200Cافزار امنیتی", FilterTitle, FilterRows);
            Check(65, "بررسی لاگ برنامه", LogTitle, LogRows);
            Check(72, "بررسی شناسهٔ ذخیره\u200Cشده و کارت شبکه", MilelixIdReset.HintStage, CloneRows);
            Check(78, "بررسی محدودیت\u200Cهای اتصال ورودی", IncomingTitle, IncomingRows);
            Check(83, "بررسی کاهش پژواک صدا", MilelixEchoOption.Stage, EchoRows);
            Check(88, "بررسی سرورهای ذخیره\u200Cشده", MilelixOldServers.Stage, OldServerRows);
            // The edition check runs only when UnifiedEdition.ReportInScan is set; otherwise the
            // scan has no edition row.
            if (UnifiedEdition.ReportInScan) Check(92, "بررسی نسخهٔ ۳۲ یا ۶۴ بیتی", EditionTitle, EditionRows);

            report(95, "ساخت بستهٔ گزارش عیب\u200Cیابی", null);
            // A packaging failure does not fail the scan; it becomes one Info row reported at 98
            // percent, and PackagePath stays unset.
            try { run.PackagePath = Package(); Log("Package: " + run.PackagePath); }
            catch (Exception ex)
            {
                Log("Package failed: " + ex.GetBaseException());
                Add(Row(PackageTitle, DiagnosticLevel.Info, "بستهٔ گزارش عیب\u200Cیابی ساخته نشد: " + ex.GetBaseException().Message, null), 98);
            }
            report(100, "بررسی پایان یافت", null);
            return run;
        }

        /// <summary>
        /// Runs a program hidden, waits at most timeoutMs and returns its exit code and output.
        /// </summary>
        internal static CommandResult RunCommand(string file, string args, int timeoutMs)
        {
            // A null args becomes an empty argument string. Both output streams are redirected so
            // they can be captured without a window.
            var info = new System.Diagnostics.ProcessStartInfo(file, args ?? "")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            var output = new System.Text.StringBuilder();
            using (var process = new System.Diagnostics.Process { StartInfo = info })
            {
                // stdout and stderr share one handler and one builder, so their lines are
                // interleaved in arrival order. The events can arrive on different threads, hence
                // the lock. A null Data marks the end of a stream and is not appended.
                System.Diagnostics.DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.OutputDataReceived += collect;
                process.ErrorDataReceived += collect;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // On timeout the process is killed and given at most two more seconds. The result
                // carries ExitCode -1, TimedOut true and whatever output had arrived by then.
                if (!process.WaitForExit(timeoutMs))
                {
                    // A command that hangs is ended, so the caller's step does not hang with it.
                    try { process.Kill(); } catch (Exception) { }
                    process.WaitForExit(2000);
                    // The lock keeps a late event from appending while the output is turned into a
                    // string.
                    lock (output) return new CommandResult { ExitCode = -1, Output = output.ToString(), TimedOut = true };
                }
                // The parameterless wait lets the asynchronous readers reach the end of the output.
                process.WaitForExit();
                // ExitCode is read only after the full wait, when the process has ended and both
                // readers are done.
                lock (output) return new CommandResult { ExitCode = process.ExitCode, Output = output.ToString() };
            }
        }

        /// <summary>
        /// The installed copies of the app from the uninstall registry, matched strictly.
        /// </summary>
        internal static List<MilelixInstallationInfo> FindInstalledApplicationsStrict()
        {
            // Both hives are read in both registry views, so the uninstall key can be opened up to
            // four times. Results keep the order HKLM 64, HKLM 32, HKCU 64, HKCU 32.
            var found = new List<MilelixInstallationInfo>();
            foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
            {
                foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
                {
                    using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                    using (var list = root.OpenSubKey(UnifiedInstalled.UninstallKey))
                    {
                        // A hive or view without the uninstall key is skipped rather than treated
                        // as an error.
                        if (list == null) continue;
                        foreach (string name in list.GetSubKeyNames())
                        {
                            using (var entry = list.OpenSubKey(name))
                            {
                                // A subkey that cannot be opened, or that has no string
                                // DisplayName, is skipped; only names accepted by IsAppName are
                                // kept.
                                string display = entry == null ? null : entry.GetValue("DisplayName") as string;
                                if (display == null || !UnifiedInstalled.IsAppName(display)) continue;
                                string version = entry.GetValue("DisplayVersion") as string;
                                // The hive label ("HKLM" or "HKCU") is part of the duplicate test
                                // below and of the stored entry.
                                string hiveName = hive == Microsoft.Win32.RegistryHive.LocalMachine ? "HKLM" : "HKCU";
                                string location = entry.GetValue("InstallLocation") as string, command = entry.GetValue("UninstallString") as string;
                                // The two views of one key (HKCU, or a 32-bit Windows) are the same entry: same
                                // name and values. A same-named key of the other view with other values is
                                // another copy (e.g. the 32-bit one beside the 64-bit one) and is kept.
                                if (found.Exists(i => i.RegistryHive == hiveName && string.Equals(i.RegistryKeyName, name, StringComparison.OrdinalIgnoreCase)
                                    && i.DisplayVersion == version && i.InstallLocation == location && i.UninstallString == command)) continue;
                                // ProductCode is set only when the key name parses as a braced
                                // GUID. For example, "{a1b2…}" becomes the same GUID in upper case
                                // with braces, and any other key name gives null.
                                Guid code;
                                found.Add(new MilelixInstallationInfo
                                {
                                    DisplayName = display.Trim(),
                                    DisplayText = display.Trim() + (string.IsNullOrWhiteSpace(version) ? "" : " " + version.Trim()),
                                    DisplayVersion = version,
                                    ParsedVersion = MilelixInstallationInfo.ParseVersion(version),
                                    ProductCode = Guid.TryParseExact(name, "B", out code) ? code.ToString("B").ToUpperInvariant() : null,
                                    RegistryKeyName = name,
                                    UninstallString = command,
                                    QuietUninstallString = entry.GetValue("QuietUninstallString") as string,
                                    InstallLocation = location,
                                    DisplayIcon = entry.GetValue("DisplayIcon") as string,
                                    RegistryHive = hiveName,
                                    RegistryView = view == Microsoft.Win32.RegistryView.Registry64 ? "64" : "32"
                                });
                            }
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Reinstall plan from the site's download link, used when the version server is not reachable.
        /// </summary>
        internal static MilelixUpdatePlan CreateManualReinstallPlan(bool fromSite)
        {
            // An explicit UnifiedUpdate.TargetX64 wins; without it the operating system's bitness
            // picks the package.
            bool x64 = UnifiedUpdate.TargetX64 ?? Environment.Is64BitOperatingSystem;
            bool multiUser = UnifiedUpdate.RequireServerEdition;
            string link = UnifiedSiteUpdate.Link(x64, multiUser);
            // A null link means the site has no installer for this bitness and edition
            // combination, so no plan can be built and the caller gets the exception.
            if (link == null) throw new InvalidOperationException("سایت درسان برای ویندوز ۳۲ بیتی چندکاربره فایل نصبی منتشر نکرده است.");
            // From the site, the link's redirect names the newest release; its version becomes the
            // floor the downloaded package is held to. Otherwise the link's package is taken as it is.
            SiteRelease site = fromSite ? UnifiedSiteUpdate.Discover(new InstallerHttpTransport(15000).OpenWithoutRedirect, x64, multiUser) : null;
            // The discovered release URL is used only when discovery returned one; otherwise the
            // plain site link is downloaded.
            string url = site != null && !string.IsNullOrWhiteSpace(site.Url) ? site.Url : link;
            // The file name comes from the URL path without its query, so ".../setup.msi?x=1"
            // gives "setup.msi". The label is, for example, "x86_64 server" for a 64-bit
            // multi-user target.
            var plan = new MilelixUpdatePlan
            {
                InstallerUrl = url,
                InstallerFileName = System.IO.Path.GetFileName(new Uri(url).AbsolutePath),
                MinimumVersion = site == null ? null : MilelixInstallationInfo.ParseVersion(site.Version),
                ArchitectureLabel = (x64 ? "x86_64" : "x86") + (multiUser ? " server" : ""),
                RequireAuthenticodeSignature = true,
                SiteRelease = site != null
            };
            return plan.AddInstalled();
        }

        // ---------------- the scan (instance Run and its helpers) ----------------

        /// <summary>
        /// The app's log folders (the service's and the user's), each the "log" folder beside the
        /// app's "config" folder, as MilelixDataFiles lists them. A plain field so a test can point
        /// the scan at other folders.
        /// </summary>
        internal static IList<string> LogFolders = MilelixDataFiles.LogFolders(delegate(string ignored) { });
        /// <summary>Where the report package (zip) is written, next to the run reports.</summary>
        internal static string PackageFolder = MilelixDataFiles.ReportsFolder;
        // The network-facing sources of the scan; replaceable like MilelixOldServers.Reach.
        internal static Func<TimeVerification> ClockCheck = () => UnifiedClock.Verify();
        /// <summary>
        /// These sources are static delegates read when a check runs, so replacing one changes
        /// every later scan in the process.
        /// </summary>
        internal static Func<LiveServers> LiveSource = () => MilelixServers.FetchLive(4000);
        internal static Func<IList<ReachEndpoint>, List<ReachProbe>> Probe = e => NativeServerReach.ProbeAll(e);
        internal static Func<Action<string>, LocalFilterFacts> LocalFilter = l => NativeLocalFilter.Collect(l);

        const string ClockTitle = "درستی ساعت ویندوز";
        const string FilterTitle = "فیلتر، VPN و نرم\u200Cافزار امنیتی";
        const string LogTitle = "لاگ برنامه";
        const string StateTitle = "وضعیت ثبت شناسه";
        const string TooFrequentTitle = "تکرار زیاد درخواست ثبت (TOO_FREQUENT)";
        const string AddressTitle = "تغییر نشانی شبکهٔ برنامه";
        const string IncomingTitle = "محدودیت\u200Cهای اتصال ورودی";
        const string IncomingPrefix = "محدودیت اتصال ورودی: ";
        const string EditionTitle = "نسخهٔ ۳۲ یا ۶۴ بیتی برنامه";
        const string PackageTitle = "بستهٔ گزارش عیب\u200Cیابی";
        /// <summary>
        /// Each log file is read only from its last 8 MiB (8,388,608 bytes), both for the scan and
        /// for the package.
        /// </summary>
        const long MaxLogBytes = 8L * 1024 * 1024;
        /// <summary>
        /// Evidence is gathered for at most six blocked addresses; any others get a plain warning
        /// row without a block location.
        /// </summary>
        const int MaxFactAddresses = 6;

        // Repair stages of the unified run that mend the app's connection: a log row about
        // connection trouble that one of them repaired this pass is history, not an open fault.
        static readonly string[] ConnectionRepairs =
        {
            "فایروال ویندوز", "اتصال و DNS", "دسترسی به سرورهای آوند\u200Cدسک", "اتصال برنامه از کارت شبکهٔ نادرست", "سرورهای ذخیره\u200Cشده قدیمی"
        };

        /// <summary>
        /// One log pattern together with the title, finding text and solution of the row it
        /// produces; Code keys the counts in RuleRows.
        /// </summary>
        sealed class LogRule
        {
            internal string Code, Title, What, Solution;
            internal Regex Pattern;
            internal LogRule(string code, string title, string pattern, string what, string solution)
            {
                Code = code; Title = title; What = what; Solution = solution;
                // Each rule is tested against every timestamped log line, so the pattern is
                // compiled, case-insensitive and independent of the culture.
                Pattern = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
            }
        }

        /// <summary>
        /// This solution text is shared by the network-related rules and points the user at the
        /// reach and reply rows of the same scan.
        /// </summary>
        const string NetworkSolution = "ردیف\u200Cهای «دسترسی به سرورهای درسان\u200Cدسک» و «پاسخ سرورهای شناسهٔ درسان» را ببینید. " +
            "مودم یا روتر را یک بار خاموش و روشن کنید و VPN یا فیلترشکن را ببندید؛ اگر باز هم تکرار شد، بستهٔ گزارش را برای پشتیبانی درسان بفرستید.";

        // A line counts for the first rule it matches, in this order.
        static readonly LogRule[] Rules =
        {
            new LogRule("rendezvous", "قطع ارتباط برنامه با سرور شناسه",
                @"\[rendezvous-health\] (?:tcp_connect_failed|registration_timeout|registration_send_failed)\b|UDP rendezvous registration failed|failed to connect to (?:the )?rendezvous",
                "برنامه نتوانست به سرور شناسهٔ درسان وصل شود یا ثبت آن بی\u200Cپاسخ ماند (لاگ برنامه).", NetworkSolution),
            new LogRule("relay", "خطای اتصال از راه سرور رله",
                @"failed to connect (?:to|via) relay|\brelay\S*\b.*\b(?:failed|refused|error)\b",
                "اتصال از راه سرور رلهٔ درسان برقرار نشد (لاگ برنامه).",
                "اگر اتصال به این رایانه یا از آن برقرار نمی\u200Cشود، مدیر شبکه درگاه\u200Cهای " + MilelixServers.AppPorts + " را باز کند. " + NetworkSolution),
            new LogRule("connection-reset", "قطع ناگهانی اتصال",
                @"connection reset|os error 10054|forcibly closed|broken pipe",
                "اتصال برنامه ناگهان از سوی شبکه بسته شد (connection reset).", NetworkSolution),
            new LogRule("timeout", "پایان مهلت اتصال",
                @"\btimed out\b|\btimeout\b|deadline has elapsed|os error 10060",
                "درخواست\u200Cهای شبکهٔ برنامه بی\u200Cپاسخ ماند و مهلتشان تمام شد (timeout).", NetworkSolution),
            new LogRule("panic", "بسته شدن ناگهانی برنامه",
                @"\bpanicked at\b",
                "برنامهٔ درسان\u200Cدسک با خطای داخلی بسته شد (panic).",
                "درسان\u200Cدسک را به آخرین نسخه به\u200Cروز کنید؛ اگر تکرار شد، بستهٔ گزارش را برای پشتیبانی درسان بفرستید."),
        };

        /// <summary>
        /// Per-run state, set by Run and used by the checks and by Package.
        /// </summary>
        Action<int, string, DiagnosticResult> report;
        DiagnosticRun run;
        List<string> repairs;
        /// <summary>
        /// The initial empty list keeps spans usable when MilelixSelfStops.Current throws.
        /// </summary>
        List<MilelixSelfStops.Span> spans = new List<MilelixSelfStops.Span>();
        NativeEchoOps echoOps;
        readonly List<string> scanLog = new List<string>();
        // Rows read from the app's log, with the repair stages that also close them (null: by title only).
        readonly Dictionary<DiagnosticResult, string[]> repairKeys = new Dictionary<DiagnosticResult, string[]>();
        // The app log files read, oldest first: label in the package and path.
        readonly List<KeyValuePair<string, string>> logFiles = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// logText starts empty, so splitting it yields a single empty line when no log was read.
        /// </summary>
        string logText = "";
        string logError;
        /// <summary>
        /// probes stays null until ReachRows probes successfully, and ReplyRows uses that null to
        /// skip its test; probeError keeps the failure message.
        /// </summary>
        List<ReachProbe> probes;
        string probeError;

        void Log(string text)
        {
            // Calls may come through the callbacks handed to other helpers, so additions are
            // locked; ScanText takes the same lock while reading.
            lock (scanLog) scanLog.Add(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + text);
        }

        static DiagnosticResult Row(string title, DiagnosticLevel level, string finding, string solution)
        {
            return new DiagnosticResult { Title = title, Level = level, Finding = finding, Solution = solution };
        }

        /// <summary>
        /// Every level other than Ok, Warning and Error gets the default status text.
        /// </summary>
        static string StatusOf(DiagnosticLevel level)
        {
            switch (level)
            {
                case DiagnosticLevel.Ok: return "سالم";
                case DiagnosticLevel.Warning: return "نیازمند بررسی";
                case DiagnosticLevel.Error: return "مشکل شناسایی شد";
                default: return "اطلاع";
            }
        }

        // Runs one check; a check that throws gives one row saying it was not made.
        void Check(int percent, string text, string title, Func<IEnumerable<DiagnosticResult>> check)
        {
            // A null row tells the caller that this check has started.
            report(percent, text, null);
            List<DiagnosticResult> rows;
            // ToList runs inside the try, so an exception thrown while a lazy iterator is
            // enumerated is caught here too. A null result counts as no rows.
            try { rows = (check() ?? Enumerable.Empty<DiagnosticResult>()).ToList(); }
            catch (Exception ex)
            {
                Log(title + " failed: " + ex.GetBaseException());
                rows = new List<DiagnosticResult> { Row(title, DiagnosticLevel.Info,
                    "این بررسی انجام نشد (" + ex.GetBaseException().Message + ")؛ نتیجه\u200Cای از آن گزارش نمی\u200Cشود.", null) };
            }
            // Every row goes through Add, which may change its level and title before it is
            // stored.
            foreach (var row in rows) Add(row, percent);
        }

        void Add(DiagnosticResult row, int percent)
        {
            // A null row is dropped silently.
            if (row == null) return;
            // Only rows read from the app's log (history) are closed by a repair of this pass; a
            // live check that still finds the fault reports it as it is now.
            string[] keys;
            // Only Warning or Error rows that were registered through LogRow can be closed by a
            // repair of this pass.
            if ((row.Level == DiagnosticLevel.Warning || row.Level == DiagnosticLevel.Error) && repairKeys.TryGetValue(row, out keys))
            {
                // The first repair in list order that mentions the row decides, and its text is
                // quoted in the new finding.
                var done = repairs.FirstOrDefault(r => Mentions(r, row.Title, keys));
                if (done != null)
                {
                    row.Level = DiagnosticLevel.Info;
                    row.Finding = "در همین اجرا اصلاح شد (" + done + "). آنچه پیش از اصلاح دیده شده بود: " + row.Finding;
                    row.Solution = "اگر مشکل دوباره پیش آمد، بررسی تازه را اجرا کنید.";
                }
            }
            // Titles stay unique: the grid keys its rows by title.
            var title = row.Title;
            // If "X" already exists, the next row becomes "X" plus a UnifiedSummary.Fa(2) suffix
            // in parentheses. A third becomes the Fa(3) suffix, because n counts up until no
            // stored row has the candidate title.
            for (int n = 2; run.Results.Any(r => r.Title == title); n++) title = row.Title + " (" + UnifiedSummary.Fa(n) + ")";
            row.Title = title;
            // Status is derived after any repair downgrade, so a closed row reads as Info.
            row.Status = StatusOf(row.Level);
            run.Results.Add(row);
            Log("Row " + row.Level + " | " + row.Title);
            // The finished row is sent with the check's percent, and the scan log records its
            // final level and title.
            report(percent, row.Title, row);
        }

        static bool Mentions(string repair, string title, string[] keys)
        {
            // The stage is the text before the first ": ", so "Stage: detail" gives "Stage". A
            // match is the stage equal to the title, the title anywhere in the repair text
            // (ordinal), or the stage equal to one of the keys.
            var stage = repair.Split(new[] { ": " }, 2, StringSplitOptions.None)[0].Trim();
            if (stage == title || repair.IndexOf(title, StringComparison.Ordinal) >= 0) return true;
            return keys != null && keys.Any(k => stage == k);
        }

        DiagnosticResult LogRow(string title, DiagnosticLevel level, string finding, string solution, bool connection)
        {
            var row = Row(title, level, finding, solution);
            // Connection rows can also be closed by any of the connection repair stages; null keys
            // mean only a repair naming the title closes the row.
            repairKeys[row] = connection ? ConnectionRepairs : null;
            return row;
        }

        // ---- clock ----
        IEnumerable<DiagnosticResult> ClockRows()
        {
            // The verification is stored on the run even when null, and ScanText writes its clock
            // line only when it is not null.
            var v = ClockCheck();
            run.ClockVerification = v;
            if (v == null) return new[] { Row(ClockTitle, DiagnosticLevel.Info, "ساعت ویندوز با منبع زمان مقایسه نشد.", null) };
            // The offset is shown as a rounded absolute value, so an offset of -42.6 seconds reads
            // as 43.
            var offset = v.OffsetSeconds.HasValue
                ? " (اختلاف با " + (v.Source ?? "منبع زمان") + ": " + Math.Round(Math.Abs(v.OffsetSeconds.Value)).ToString(CultureInfo.InvariantCulture) + " ثانیه)" : "";
            switch (v.State)
            {
                case TimeVerificationState.Verified:
                    return new[] { Row(ClockTitle, DiagnosticLevel.Ok, (v.Message ?? "ساعت ویندوز درست است.") + offset, null) };
                case TimeVerificationState.OffsetTooLarge:
                    return new[] { Row(ClockTitle, DiagnosticLevel.Error, (v.Message ?? "ساعت ویندوز با زمان درست فاصلهٔ زیادی دارد.") + offset,
                        "تاریخ، ساعت و منطقهٔ زمانی ویندوز را درست کنید و «تنظیم خودکار ساعت» را روشن کنید؛ با ساعت نادرست اتصال امن به سرورها برقرار نمی\u200Cشود.") };
                default:
                    return new[] { Row(ClockTitle, DiagnosticLevel.Info, "ساعت ویندوز با منبع زمان مقایسه نشد: " + (v.Message ?? "پاسخی نیامد") + offset, null) };
            }
        }

        // ---- reach to the servers ----
        // The server options of every readable copy of the app's settings; null when none was read.
        List<string> Options(List<MilelixIncomingLimits.Copy> copies, params string[] keys)
        {
            // Null means no readable copy of the settings existed. An empty list means copies were
            // read but none set these options, which still counts as the settings having been
            // read.
            if (copies.Count == 0) return null;
            var values = new List<string>();
            foreach (var copy in copies)
                foreach (var k in keys)
                {
                    // Values are collected for every key of every copy, so duplicates across
                    // copies are kept.
                    var value = MilelixAppConfig.GetOption(copy.Text, k);
                    if (!string.IsNullOrWhiteSpace(value)) values.Add(value);
                }
            return values;
        }

        IEnumerable<DiagnosticResult> ReachRows()
        {
            List<string> rendezvous = null, relays = null;
            try
            {
                // If the key cannot be read, ReadCopies is called with a null key.
                byte[] key = null;
                try { key = echoOps.Key(); } catch (Exception ex) { Log("Config key: " + ex.GetBaseException().Message); }
                var copies = MilelixIncomingLimits.ReadCopies(echoOps, key).Where(c => c.Readable).ToList();
                rendezvous = Options(copies, "custom-rendezvous-server", "rendezvous-servers", "assigned-rendezvous-servers");
                relays = Options(copies, "relay-server");
            }
            catch (Exception ex) { Log("Reach: config unreadable: " + ex.GetBaseException().Message); }
            // Moved addresses are told apart only when the app's settings were read.
            var configRead = rendezvous != null;
            LiveServers live = null;
            try { live = LiveSource(); } catch (Exception ex) { Log("Reach: live list: " + ex.GetBaseException().Message); }
            var lines = logText.Split('\n');
            var endpoints = MilelixServerReach.Endpoints(rendezvous, relays, lines, live);
            // The message is kept for ReplyRows and the exception is rethrown, so Check turns this
            // whole check into one "not made" row.
            try { probes = Probe(endpoints) ?? new List<ReachProbe>(); }
            catch (Exception ex) { probeError = ex.GetBaseException().Message; throw; }
            foreach (var p in probes)
                Log("Reach " + p.Endpoint.Host + ":" + p.Endpoint.Port + " (" + p.Endpoint.Source + ") ip=" + (p.Ip ?? "-") + (p.Ok ? " ok" : " error=" + p.Error) + " ms=" + p.Ms);
            var rows = new List<DiagnosticResult>();
            int ok = probes.Count(p => p.Ok);
            // With no successful connection there is a single Error row and no per-address
            // analysis. This includes the case of zero probes, which reports zero destinations.
            if (ok == 0)
            {
                rows.Add(Row(MilelixServerReach.HealthyStage, DiagnosticLevel.Error,
                    "اتصال TCP به هیچ\u200Cیک از " + probes.Count + " مقصد درسان\u200Cدسک برقرار نشد" + (probes.Any(p => p.DnsFailed) ? " (نام برخی سرورها هم پیدا نشد)" : "") + ".",
                    "اتصال اینترنت این رایانه را بررسی کنید؛ مودم را یک بار خاموش و روشن کنید، VPN یا فیلترشکن را ببندید و در شبکهٔ اداری از مدیر شبکه بخواهید "
                    + MilelixServers.OpenRule + " را باز کند."));
                return rows;
            }
            var failing = MilelixServerReach.FailingAddresses(probes);
            var moved = MilelixServerReach.MovedAddresses(probes, failing, configRead);
            // Addresses judged moved get Info rows; only the remaining failing addresses are
            // treated as blocked.
            var blocked = failing.Except(moved).ToList();
            var ports = MilelixServerReach.PortOnlyFailures(probes);
            var summary = "اتصال TCP به " + ok + " مقصد از " + probes.Count + " مقصد درسان\u200Cدسک برقرار شد.";
            if (ports.Count > 0) summary += " درگاه\u200Cهای بسته روی سرورهای در دسترس: " + string.Join("، ", ports.Select(p => p.Ip + ":" + p.Endpoint.Port).ToArray()) + ".";
            var dns = probes.Where(p => p.DnsFailed).Select(p => p.Endpoint.Host).Distinct().ToList();
            if (dns.Count > 0) summary += " نام این سرورها پیدا نشد: " + string.Join("، ", dns.ToArray()) + ".";
            // The summary row is Ok only when nothing is blocked; otherwise it is Info and the
            // rows for each address carry the fault.
            rows.Add(Row(MilelixServerReach.HealthyStage, blocked.Count == 0 ? DiagnosticLevel.Ok : DiagnosticLevel.Info, summary, null));
            foreach (var ip in moved) rows.Add(Row(MilelixServerReach.MovedStage(ip), DiagnosticLevel.Info, MilelixServerReach.MovedFinding(ip), null));
            // The same evidence the reach repair gathers (routes, traces, firewall rules, VPN, security products).
            var gathered = blocked.Take(MaxFactAddresses).ToList();
            var evidence = gathered.Count == 0 ? null : MilelixServerReachFix.Gather(gathered, probes, t => Log("Reach: " + t));
            // evidence is non-null whenever this loop runs, because gathered is then non-empty.
            foreach (var f in gathered.Select(ip => evidence.Facts[ip]))
            {
                var v = MilelixServerReach.Decide(f);
                Log("Reach verdict " + f.Ip + ": " + v.Place);
                // A block placed at the server gives Info and one on this PC gives Error.
                // LocalRouter, Beyond and Unknown give Warning.
                var level = v.Place == BlockPlace.Server ? DiagnosticLevel.Info : v.Place == BlockPlace.ThisPc ? DiagnosticLevel.Error : DiagnosticLevel.Warning;
                rows.Add(Row(MilelixServerReach.Stage(f.Ip), level, MilelixServerReach.Finding(f, v), v.Steps));
            }
            // Addresses past the first six are reported without a block location, with their probe
            // results only.
            foreach (var ip in blocked.Skip(MaxFactAddresses))
                rows.Add(Row(MilelixServerReach.Stage(ip), DiagnosticLevel.Warning, "اتصال TCP این رایانه به " + ip + " برقرار نمی\u200Cشود ("
                    + MilelixServerReach.ProbeText(probes.Where(p => p.Ip == ip)) + ")؛ محل مسدودی این نشانی بررسی نشد.", null));
            return rows;
        }

        // ---- id-server reply probe ----
        IEnumerable<DiagnosticResult> ReplyRows()
        {
            // Without probes from the reach check, no reply test is run and the row explains why,
            // quoting probeError when there is one.
            if (probes == null)
                return new[] { Row(MilelixReplyProbe.Stage, DiagnosticLevel.Info, "دسترسی به سرورها بررسی نشد" + (probeError == null ? "" : " (" + probeError + ")")
                    + "؛ آزمون پاسخ سرورهای شناسه هم انجام نشد.", null) };
            var exchanges = NativeReplyProbe.Run(probes, Log);
            var verdict = MilelixReplyProbe.Decide(exchanges);
            return new[] { Row(MilelixReplyProbe.Stage, MilelixReplyProbe.Level(verdict), MilelixReplyProbe.Finding(verdict, exchanges), MilelixReplyProbe.Steps(verdict)) };
        }

        // ---- local filter ----
        IEnumerable<DiagnosticResult> FilterRows()
        {
            // The facts are collected live through the replaceable LocalFilter source; the row is
            // always Info and only describes what was found.
            var f = LocalFilter(Log);
            var parts = new List<string>();
            Action<string, List<string>> list = (label, items) => { if (items != null && items.Count > 0) parts.Add(label + ": " + string.Join("، ", items.ToArray())); };
            list("نرم\u200Cافزار امنیتی", f.SecurityProducts);
            list("فیلتر شبکهٔ غیرمایکروسافتی (WFP)", f.WfpProviders);
            list("سرویس VPN یا پراکسی", f.VpnProxyServices);
            list("برنامهٔ VPN یا پراکسی در حال اجرا", f.VpnProxyPrograms);
            list("کارت شبکهٔ VPN یا مجازی", f.VpnAdapters);
            // The solution is offered only when a VPN or proxy service, program or adapter was
            // found; security products or WFP providers alone do not add it.
            var vpn = f.VpnProxyServices.Count + f.VpnProxyPrograms.Count + f.VpnAdapters.Count > 0;
            var text = parts.Count > 0 ? string.Join("؛ ", parts.ToArray()) + "." : "نرم\u200Cافزار امنیتی، فیلتر یا VPN در فهرست\u200Cهای خوانده\u200Cشده پیدا نشد.";
            if (!string.IsNullOrWhiteSpace(f.Proxy)) text += " پراکسی ویندوز: " + f.Proxy + ".";
            // For example, "HTTPS: 2 از 3" means two of three test destinations connected; an
            // empty list says the HTTPS check was not made.
            text += f.Https.Count > 0 ? " HTTPS: " + f.Https.Count(p => p.Ok) + " از " + f.Https.Count + " مقصد وصل شد." : " خروج HTTPS بررسی نشد.";
            if (!f.WfpRead) text += " فهرست فیلترهای WFP خوانده نشد" + (string.IsNullOrEmpty(f.WfpNote) ? "" : " (" + f.WfpNote + ")") + ".";
            return new[] { Row(FilterTitle, DiagnosticLevel.Info, text, vpn
                ? "اگر اتصال درسان\u200Cدسک مشکل دارد، VPN، فیلترشکن یا پراکسی را یک بار خاموش کنید و بررسی را دوباره اجرا کنید." : null) };
        }

        // ---- the app log ----
        void LoadLogs()
        {
            // Each entry holds the file's last write time, its label in the package and its full
            // path.
            var picked = new List<Tuple<DateTime, string, string>>();
            // A null LogFolders means no folders; null or empty entries are skipped.
            var folders = (LogFolders ?? new string[0]).Where(f => !string.IsNullOrEmpty(f)).ToList();
            for (int i = 0; i < folders.Count; i++)
            {
                if (!Directory.Exists(folders[i])) { Log("App log folder missing: " + folders[i]); continue; }
                // The current and the previous log of each folder that holds logs.
                foreach (var group in new DirectoryInfo(folders[i]).GetFiles("*.log", SearchOption.AllDirectories).GroupBy(f => f.DirectoryName))
                    foreach (var file in group.OrderByDescending(f => f.LastWriteTimeUtc).Take(2))
                    {
                        // A file in a subfolder gets that subfolder in its label. With the first
                        // folder and subfolder "a\b" the label is "log-1-a-b", and a file directly
                        // in the folder gets "log-1".
                        var relative = file.DirectoryName.Length > folders[i].Length ? file.DirectoryName.Substring(folders[i].Length).Trim('\\', '/') : "";
                        var label = "log-" + (i + 1) + (relative.Length > 0 ? "-" + relative.Replace('\\', '-').Replace('/', '-') : "");
                        picked.Add(Tuple.Create(file.LastWriteTimeUtc, label, file.FullName));
                    }
            }
            var text = new StringBuilder();
            // All picked files are joined oldest first, so later lines are newer. A '\n' after
            // each tail keeps the last line of one file from joining the first line of the next.
            foreach (var file in picked.OrderBy(p => p.Item1))
            {
                text.Append(ReadTail(file.Item3)).Append('\n');
                logFiles.Add(new KeyValuePair<string, string>(file.Item2, file.Item3));
                Log("App log read: " + file.Item3);
            }
            logText = text.ToString();
        }

        static string ReadTail(string path)
        {
            // Shared so the running app can keep writing; only the newest MaxLogBytes are read.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A file over the limit is read from 8 MiB before its end, so the first line read
                // may be cut short.
                if (stream.Length > MaxLogBytes) stream.Seek(-MaxLogBytes, SeekOrigin.End);
                using (var reader = new StreamReader(stream, Encoding.UTF8, true)) return reader.ReadToEnd();
            }
        }

        IEnumerable<DiagnosticResult> LogRows()
        {
            // With no log file read there is one Info row, and neither the registration nor the
            // rules are evaluated.
            if (logFiles.Count == 0)
                return new[] { Row(LogTitle, DiagnosticLevel.Info, (logError != null ? "لاگ برنامه خوانده نشد (" + logError + ")" : "لاگ برنامهٔ درسان\u200Cدسک پیدا نشد")
                    + "؛ بررسی ثبت شناسه و خطاهای لاگ انجام نشد.", null) };
            var rows = new List<DiagnosticResult>();
            // This tool's own stops (closing or restarting the app for an update or repair) are
            // taken out before the registration is read, and counted apart by the rules.
            var scan = RegistrationLog.Parse(MilelixSelfStops.WithoutCovered(logText, spans));
            Version installed = null;
            // If the version cannot be read, installed stays null and is passed to the solution
            // texts as null.
            try { installed = RegistrationLog.ParseVersion(echoOps.AppVersion()); } catch (Exception ex) { Log("App version: " + ex.GetBaseException().Message); }
            // Only one registration row is made: a rejection wins over not registered, which wins
            // over the plain state row.
            if (scan.Rejected)
                rows.Add(LogRow(RegistrationLog.RejectedTitle, DiagnosticLevel.Error, RegistrationLog.RejectedFinding(scan), RegistrationLog.RejectedSolution(installed), false));
            else if (!scan.RegisteredNow && scan.LastStatus.HasValue && !scan.LastStatusRegistered)
                rows.Add(LogRow(RegistrationLog.NotRegisteredTitle, DiagnosticLevel.Error, RegistrationLog.NotRegisteredFinding(scan),
                    RegistrationLog.NotRegisteredSolution(scan, installed), true));
            else
            {
                var state = RegistrationLog.StateFinding(scan);
                if (state != null) rows.Add(Row(StateTitle, scan.RegisteredNow ? DiagnosticLevel.Ok : DiagnosticLevel.Info, state, null));
            }
            // The row is a Warning when the ID looks cloned or replies were lost. Only lost
            // replies make it closable by a connection repair.
            if (scan.TooFrequent > 0)
                rows.Add(LogRow(TooFrequentTitle, RegistrationLog.LooksCloned(scan) || scan.RepliesLost ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
                    RegistrationLog.TooFrequentFinding(scan), RegistrationLog.TooFrequentSolution(scan), scan.RepliesLost));
            // Handshake failures are a Warning only when no TCP connection became ready.
            if (scan.HandshakeFailures > 0)
                rows.Add(Row(RegistrationLog.HandshakeTitle, scan.TcpReady == 0 ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
                    RegistrationLog.HandshakeFinding(scan), RegistrationLog.HandshakeSolution()));
            var address = RegistrationLog.AddressChangeFinding(scan);
            if (address != null) rows.Add(Row(AddressTitle, DiagnosticLevel.Info, address, null));
            var update = RegistrationLog.UpdateServerFinding(scan);
            if (update != null) rows.Add(Row(UnifiedFlow.ServerOlderStage, DiagnosticLevel.Info, update, null));
            // One timestamp is used for every rule, so all recency judgments share the same
            // window.
            var ruleRows = RuleRows(DateTime.Now);
            var selfCaused = ruleRows.Value;
            rows.AddRange(ruleRows.Key);
            // The summary row is inserted first. It is Info when any later row is a Warning or
            // Error, and Ok otherwise; its text adds the count of events this tool caused, when
            // there are any.
            var warned = rows.Any(r => r.Level == DiagnosticLevel.Warning || r.Level == DiagnosticLevel.Error);
            rows.Insert(0, Row(LogTitle, warned ? DiagnosticLevel.Info : DiagnosticLevel.Ok,
                logFiles.Count + " فایل لاگ برنامه بررسی شد" + (warned ? "؛ یافته\u200Cها در ردیف\u200Cهای بعدی آمده است." : " و خطای شناخته\u200Cشده\u200Cای که هنوز ادامه داشته باشد دیده نشد.")
                + (selfCaused > 0 ? " " + selfCaused + " رویداد هنگام بستن یا راه\u200Cاندازی دوبارهٔ درسان\u200Cدسک به دست همین ابزار ثبت شده بود و خطا شمرده نشد." : ""), null));
            return rows;
        }

        // The log rules judged by MilelixLogWindow; the value is the number of events this tool caused.
        KeyValuePair<List<DiagnosticResult>, int> RuleRows(DateTime now)
        {
            // Each rule code gets its own counter, filled by the single pass over logText below.
            var counts = Rules.ToDictionary(r => r.Code, r => new MilelixLogWindow.RuleCount());
            var registered = new List<DateTime>();
            // Events before this cutoff count as older and events from it onward as recent.
            var recent = now - RegistrationLog.RecentWindow;
            foreach (var raw in logText.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                var when = MilelixLogTime.Parse(line);
                // Lines without a timestamp that MilelixLogTime can read are ignored.
                if (!when.HasValue) continue;
                // Re-registration lines are only recorded as times and are never matched against
                // the rules.
                if (MilelixLogWindow.RegisteredAgain.IsMatch(line)) { registered.Add(when.Value); continue; }
                if (MilelixLogWindow.NonEventLine.IsMatch(line)) continue;
                // The first matching rule in Rules order takes the line, so a line matching both
                // relay and timeout counts only as relay.
                var rule = Rules.FirstOrDefault(r => r.Pattern.IsMatch(line));
                if (rule == null) continue;
                var c = counts[rule.Code];
                // An event inside one of this tool's stop spans counts only as self-caused, not in
                // the total or in the recent and older counts.
                if (MilelixSelfStops.Covered(spans, when)) { c.SelfCaused++; continue; }
                var t = when.Value;
                c.Total++;
                if (!c.Last.HasValue || t > c.Last.Value) c.Last = t;
                // Last tracks the newest event of any age; FirstRecent and LastRecent bound the
                // events from the recent window onward.
                if (t < recent) { c.Older++; continue; }
                c.Recent++;
                if (!c.FirstRecent.HasValue || t < c.FirstRecent.Value) c.FirstRecent = t;
                if (!c.LastRecent.HasValue || t > c.LastRecent.Value) c.LastRecent = t;
            }
            var rows = new List<DiagnosticResult>();
            int selfCaused = 0;
            foreach (var rule in Rules)
            {
                var c = counts[rule.Code];
                selfCaused += c.SelfCaused;
                // The same registration times are added to every rule's counter, so Judge can
                // relate each rule's events to later re-registrations.
                foreach (var r in registered)
                {
                    c.Registered.Add(r);
                    if (!c.LastRegistered.HasValue || r > c.LastRegistered.Value) c.LastRegistered = r;
                }
                var verdict = MilelixLogWindow.Judge(rule.Code, c, now);
                var finding = rule.What + MilelixLogWindow.Describe(verdict, c, now);
                // Only Warning rows are registered for repair closing, and panic rows get null
                // keys, so only a repair naming their title closes them.
                if (verdict == MilelixLogWindow.Verdict.Warning)
                    rows.Add(LogRow(rule.Title, DiagnosticLevel.Warning, finding, rule.Solution, rule.Code != "panic"));
                else if (verdict == MilelixLogWindow.Verdict.Past)
                    rows.Add(Row(rule.Title + MilelixLogWindow.PastSuffix, DiagnosticLevel.Info, finding, MilelixLogWindow.PastSolution));
                else if (verdict == MilelixLogWindow.Verdict.Blip)
                    rows.Add(Row(rule.Title + MilelixLogWindow.BlipSuffix, DiagnosticLevel.Info, finding, MilelixLogWindow.BlipSolution));
            }
            return new KeyValuePair<List<DiagnosticResult>, int>(rows, selfCaused);
        }

        // ---- clone hint ----
        IEnumerable<DiagnosticResult> CloneRows()
        {
            // When no stored ID is read the check yields nothing, and Check adds no row.
            var stored = MilelixStoredId.Read(Log);
            if (string.IsNullOrWhiteSpace(stored)) { Log("Clone hint: no stored id read"); return null; }
            var state = MilelixCloneMac.Assess(new NativeCloneMacOps(Log));
            var cards = new List<MacCard>();
            foreach (var card in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only 6-byte physical addresses are kept, formatted as upper-case hex pairs
                // joined by '-', for example "00-1A-2B-3C-4D-5E".
                var mac = card.GetPhysicalAddress().GetAddressBytes();
                if (mac.Length == 6) cards.Add(new MacCard { Name = card.Name, Description = card.Description, Mac = mac,
                    MacText = string.Join("-", mac.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)).ToArray()) });
            }
            var hint = MilelixIdReset.CloneHint(stored, state, cards);
            if (hint != null) return new[] { Row(MilelixIdReset.HintStage, DiagnosticLevel.Warning, hint.Finding, hint.Solution) };
            // Without a hint the ID matches only when the card's own ID was there to compare with.
            if (state != null && state.Applies && state.Override == null && state.Id != null)
                return new[] { Row(MilelixIdReset.HintStage, DiagnosticLevel.Ok, "شناسهٔ ذخیره\u200Cشده با کارت شبکهٔ این رایانه می\u200Cخواند.", null) };
            return null;
        }

        // ---- incoming limits, echo, old servers, edition ----
        IEnumerable<DiagnosticResult> IncomingRows()
        {
            var found = MilelixIncomingLimits.Detect(new NativeIncomingOps(Log));
            // A null From means no settings were found, so no limit could be checked.
            if (found.From == null)
                return new[] { Row(IncomingTitle, DiagnosticLevel.Info, "تنظیمات درسان\u200Cدسک روی این رایانه پیدا نشد؛ محدودیت\u200Cهای اتصال ورودی بررسی نشد.", null) };
            if (found.Limits.Count == 0)
                return new[] { Row(IncomingTitle, DiagnosticLevel.Ok, "محدودیتی برای اتصال ورودی پیدا نشد.", null) };
            var ui = IncomingUi.Unknown;
            try
            {
                var facts = UnifiedEdition.Gather();
                // A 64-bit executable selects the Flutter64 fix texts and a 32-bit one selects
                // Sciter32. Unknown facts or a failure leave IncomingUi.Unknown.
                if (facts.Executable64.HasValue) ui = facts.Executable64.Value ? IncomingUi.Flutter64 : IncomingUi.Sciter32;
            }
            catch (Exception ex) { Log("Incoming: edition: " + ex.GetBaseException().Message); }
            // Each limit gets its own row, with its title prefixed so the rows stay apart from the
            // summary title.
            return found.Limits.Select(l => Row(IncomingPrefix + l.Title, l.Level, l.Finding, l.Fix(ui))).ToList();
        }

        IEnumerable<DiagnosticResult> EchoRows()
        {
            DiagnosticLevel level;
            var text = MilelixEchoOption.Detect(echoOps, out level);
            // Null: the installed version has no such option.
            return text == null ? null : new[] { Row(MilelixEchoOption.Stage, level, text, null) };
        }

        IEnumerable<DiagnosticResult> OldServerRows()
        {
            // Found servers give a Warning. Otherwise an unreadable configuration gives Info with
            // its error, and a readable one gives Ok with the legacy or healthy text.
            var d = MilelixOldServers.Detect(echoOps);
            if (d.Found.Count > 0)
                return new[] { Row(MilelixOldServers.Stage, DiagnosticLevel.Warning, MilelixOldServers.Finding(d.Found), MilelixOldServers.Solution) };
            if (!d.AnyReadable)
                return new[] { Row(MilelixOldServers.Stage, DiagnosticLevel.Info, (d.Error == null ? "تنظیمات درسان\u200Cدسک روی این رایانه پیدا نشد"
                    : "تنظیمات درسان\u200Cدسک خوانده نشد (" + d.Error + ")") + "؛ نشانی سرورهای ذخیره\u200Cشده بررسی نشد.", null) };
            return new[] { Row(MilelixOldServers.Stage, DiagnosticLevel.Ok, d.OldReachable ? MilelixOldServers.LegacyText : MilelixOldServers.HealthyText, null) };
        }

        IEnumerable<DiagnosticResult> EditionRows()
        {
            var facts = UnifiedEdition.Gather();
            var v = UnifiedEdition.Decide(facts);
            // A non-32-bit result is Ok when the app is installed and Info when it is not; a
            // 32-bit result is always Info.
            if (!v.Is32) return new[] { Row(EditionTitle, facts.Installed ? DiagnosticLevel.Ok : DiagnosticLevel.Info, v.Message, null) };
            return new[] { Row(EditionTitle, DiagnosticLevel.Info, v.Message,
                v.Offer ? "دکمهٔ «نصب نسخهٔ ۶۴ بیتی» نسخهٔ ۶۴ بیتی را با حفظ شناسه و تنظیمات نصب می\u200Cکند." : null) };
        }

        // ---- the package ----
        string Package()
        {
            // The name joins "Scan-", the local time as yyyyMMdd-HHmmss and six hex digits of a
            // new GUID, so two scans in the same second get different folders.
            Directory.CreateDirectory(PackageFolder);
            var name = "Scan-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var folder = Path.Combine(PackageFolder, name);
            Directory.CreateDirectory(folder);
            try
            {
                foreach (var file in logFiles)
                {
                    // Each log goes under logs/<label>. The file is read again at packaging time,
                    // so its content can be newer than what the scan judged.
                    var target = Path.Combine(folder, "logs", file.Key);
                    Directory.CreateDirectory(target);
                    File.WriteAllText(Path.Combine(target, Path.GetFileName(file.Value)), ReadTail(file.Value), new UTF8Encoding(false));
                }
                File.WriteAllText(Path.Combine(folder, "scan.txt"), ScanText(), new UTF8Encoding(false));
                // Nothing leaves unredacted: a redaction failure stops the package.
                SupportRedactor.RedactFolder(folder, MilelixServers.KeepInReports());
                // The last week's setup logs; CopyTo redacts what it copies.
                MilelixMsiReport.CopyTo(folder, null, DateTime.Now.AddDays(-7));
                var zip = folder + ".zip";
                // The zip sits beside the working folder and takes its name; the finally block
                // then removes the folder, so only the zip remains.
                ZipFile.CreateFromDirectory(folder, zip);
                return zip;
            }
            finally
            {
                // A folder that cannot be deleted is left behind without failing the package.
                try { Directory.Delete(folder, true); } catch (Exception) { }
            }
        }

        string ScanText()
        {
            var text = new StringBuilder();
            // The text lists every row with its status and detail, then the clock facts, the
            // repairs, the self stops, the log file map and the scan log.
            text.Append("Diagnostic scan ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append("\r\n\r\n");
            foreach (var r in run.Results)
                text.Append("[").Append(r.Status).Append("] ").Append(r.Title).Append("\r\n").Append(UnifiedReport.Detail(r)).Append("\r\n\r\n");
            var clock = run.ClockVerification;
            if (clock != null)
                text.Append("Clock: ").Append(clock.State).Append(" offset=").Append(clock.OffsetSeconds.HasValue ? clock.OffsetSeconds.Value.ToString("0.#", CultureInfo.InvariantCulture) : "-")
                    .Append(" source=").Append(clock.Source).Append("\r\n");
            text.Append("Repairs before scan: ").Append(string.Join(" | ", repairs.ToArray())).Append("\r\n");
            text.Append("Self stops: ").Append(MilelixSelfStops.Describe(spans)).Append("\r\n");
            foreach (var f in logFiles) text.Append(f.Key).Append(" = ").Append(f.Value).Append("\r\n");
            text.Append("\r\n---- scan log ----\r\n");
            // The scan log is copied under the same lock that Log uses to add lines.
            lock (scanLog) foreach (var line in scanLog) text.Append(line).Append("\r\n");
            return text.ToString();
        }
    }
}
