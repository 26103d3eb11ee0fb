/*
 * Covers how the diagnostic scan reads the client's app log. Scan replaces the engine's static log
 * folders, package folder, self-stop store, clock check, live source, reach probe and local filter
 * with fakes over a temporary tree. It then runs the engine once and restores every static in
 * finally. SeededLog writes lines stamped relative to now to exercise the registration,
 * connection-failure, timeout and reset rules. The tests read the resulting rows by title and
 * level. The last test feeds fixed excerpts straight to RegistrationLog.Parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PrilaVia.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Formats a time as the bracketed stamp the app log uses, with milliseconds. Invariant
        /// culture keeps the digits and separators independent of the machine's locale.
        /// </summary>
        static string Stamp(DateTime t) { return "[" + t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "]"; }

        // A scan over a seeded app log, with the network sources replaced by loopback-free fakes.
        static DiagnosticRun Scan(string log, List<string> repairs, List<int> percents)
        {
            var root = Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid().ToString("N"));
            // Every static the scan reads is kept here, so the finally block can put it back even
            // if Run throws.
            var folders = DiagnosticEngine.LogFolders;
            var package = DiagnosticEngine.PackageFolder;
            var store = MilelixSelfStops.StorePath;
            var clock = DiagnosticEngine.ClockCheck;
            var live = DiagnosticEngine.LiveSource;
            var probe = DiagnosticEngine.Probe;
            var filter = DiagnosticEngine.LocalFilter;
            try
            {
                var server = Path.Combine(root, "service", "log", "server");
                Directory.CreateDirectory(server);
                // An older rotated log sits beside the current one, two days old by both its stamp
                // and its file time.
                File.WriteAllText(Path.Combine(server, "App_r00001.log"), Stamp(DateTime.Now.AddDays(-2)) + " INFO [src] started\n", Encoding.UTF8);
                File.SetLastWriteTimeUtc(Path.Combine(server, "App_r00001.log"), DateTime.UtcNow.AddDays(-2));
                File.WriteAllText(Path.Combine(server, "App_rCURRENT.log"), log, Encoding.UTF8);
                DiagnosticEngine.LogFolders = new[] { Path.Combine(root, "service", "log"), Path.Combine(root, "user", "log") };
                DiagnosticEngine.PackageFolder = Path.Combine(root, "Reports");
                // This tool stopped the app two minutes ago (an update): that span is not a fault.
                var now = DateTime.Now;
                MilelixSelfStops.StorePath = Path.Combine(root, "self-stops.txt");
                // The self-stop store holds one span from three minutes to one minute ago. The
                // resets seeded two minutes ago fall inside it.
                File.WriteAllText(MilelixSelfStops.StorePath, MilelixSelfStops.Format(new[] { new MilelixSelfStops.Span
                    { Id = "t1", Start = now.AddMinutes(-3), End = now.AddMinutes(-1), Reason = "install" } }));
                // The clock is verified with a one-second offset, every probed endpoint is
                // reachable, and the live source is null. The rows under test therefore come from
                // the log.
                DiagnosticEngine.ClockCheck = () => new TimeVerification { State = TimeVerificationState.Verified, OffsetSeconds = 1, Source = "test" };
                DiagnosticEngine.LiveSource = () => null;
                DiagnosticEngine.Probe = endpoints => endpoints.Select(e => new ReachProbe { Endpoint = e, Ok = true }).ToList();
                DiagnosticEngine.LocalFilter = l => new LocalFilterFacts();
                // These are repairs made earlier in the same pass, or null for none. The finally
                // block sets the list back to null.
                DiagnosticEngine.RepairsBeforeScan = repairs;
                // The callback gets a percent, a text and a row for each step, and only the
                // percent is collected, to check the order of progress.
                return new DiagnosticEngine().Run((p, text, row) => percents.Add(p));
            }
            finally
            {
                DiagnosticEngine.RepairsBeforeScan = null;
                DiagnosticEngine.LogFolders = folders;
                DiagnosticEngine.PackageFolder = package;
                MilelixSelfStops.StorePath = store;
                DiagnosticEngine.ClockCheck = clock;
                DiagnosticEngine.LiveSource = live;
                DiagnosticEngine.Probe = probe;
                DiagnosticEngine.LocalFilter = filter;
                // Cleanup errors are swallowed so a failed delete does not replace the scan's own
                // result or exception.
                try { Directory.Delete(root, true); } catch (Exception) { }
            }
        }

        static string SeededLog()
        {
            var now = DateTime.Now;
            var log = new StringBuilder();
            // Rejected registration, still the latest state.
            log.Append(Stamp(now.AddMinutes(-50))).Append(" INFO [src] [server-status] registered=true local=10.0.0.5\n");
            // Three UUID_MISMATCH replies at 40, 35 and 30 minutes ago come after the
            // registered=true line at 50 minutes. The rejection is therefore the latest
            // registration state.
            for (int i = 40; i >= 30; i -= 5)
                log.Append(Stamp(now.AddMinutes(-i))).Append(" WARN [src] [rendezvous-health] registration_response type=pk server=203.0.113.73:21116 result=Ok(UUID_MISMATCH)\n");
            log.Append(Stamp(now.AddMinutes(-45))).Append(" INFO [src] [id-conflict] detected id=123456789 from 203.0.113.73:21116\n");
            // Connection failures spread over ten minutes, the last twenty minutes ago: still happening.
            for (int i = 30; i >= 20; i -= 5)
                log.Append(Stamp(now.AddMinutes(-i))).Append(" WARN [src] [rendezvous-health] tcp_connect_failed server=203.0.113.73:21116\n");
            // One timeout five hours ago: history.
            log.Append(Stamp(now.AddHours(-5))).Append(" ERROR [src] request timed out\n");
            // Resets while this tool had the app stopped.
            log.Append(Stamp(now.AddMinutes(-2))).Append(" WARN [src] connection reset by peer (os error 10054)\n");
            // The second reset comes twenty seconds after the first, and both lie inside the
            // self-stop span written in Scan.
            log.Append(Stamp(now.AddMinutes(-2).AddSeconds(20))).Append(" WARN [src] connection reset by peer (os error 10054)\n");
            return log.ToString();
        }

        [Fact]
        public void ScanOfASeededAppLogGivesRegistrationAndLogRuleRows()
        {
            var percents = new List<int>();
            var run = Scan(SeededLog(), null, percents);
            var rows = run.Results.ToDictionary(r => r.Title);

            // The rejected ID is masked to its first four digits, so 123456789 is shown as
            // 1234xxxxx.
            Assert.Equal(DiagnosticLevel.Error, rows[RegistrationLog.RejectedTitle].Level);
            Assert.Equal("مشکل شناسایی شد", rows[RegistrationLog.RejectedTitle].Status);
            Assert.Contains("1234xxxxx", rows[RegistrationLog.RejectedTitle].Finding);
            Assert.Equal(DiagnosticLevel.Warning, rows["قطع ارتباط برنامه با سرور شناسه"].Level);
            Assert.Equal("نیازمند بررسی", rows["قطع ارتباط برنامه با سرور شناسه"].Status);
            // The timeout from five hours ago shows up only as an Info row whose title carries the
            // past suffix.
            Assert.Equal(DiagnosticLevel.Info, rows["پایان مهلت اتصال" + MilelixLogWindow.PastSuffix].Level);
            // The resets fell inside this tool's own stop: no row, only the note on the log row.
            Assert.DoesNotContain(run.Results, r => r.Title.StartsWith("قطع ناگهانی اتصال", StringComparison.Ordinal));
            // The two resets are counted in the log row's finding instead of getting a row of
            // their own.
            Assert.Contains(" 2 رویداد", rows["لاگ برنامه"].Finding);
            Assert.Equal(DiagnosticLevel.Ok, rows["درستی ساعت ویندوز"].Level);
            Assert.Equal(TimeVerificationState.Verified, run.ClockVerification.State);
            // Progress ends at 100 and never goes down from one report to the next.
            Assert.Equal(100, percents.Last());
            Assert.True(percents.SequenceEqual(percents.OrderBy(p => p)));
            // The summary counts the run's warnings and the scan's Error rows as problems, its Warning rows as notes.
            int problems, notes;
            // The collection initializer adds one run warning, which is why the expected problem
            // count starts at 1.
            UnifiedSummary.Count(new UnifiedOutcome { Scan = run, Warnings = { "x: y" } }, out problems, out notes);
            Assert.Equal(1 + run.Results.Count(r => r.Level == DiagnosticLevel.Error), problems);
            Assert.Equal(run.Results.Count(r => r.Level == DiagnosticLevel.Warning), notes);
        }

        [Fact]
        public void ARepairOfThisPassClosesItsLogRow()
        {
            // A firewall repair reported before the scan is passed in as one made earlier in this
            // pass.
            var repaired = Scan(SeededLog(), new List<string> { "فایروال ویندوز: قانون مسدودکنندهٔ درسان غیرفعال شد." }, new List<int>());
            var row = repaired.Results.Single(r => r.Title == "قطع ارتباط برنامه با سرور شناسه");
            // The connection row drops from Warning to Info, and its finding names the repair.
            Assert.Equal(DiagnosticLevel.Info, row.Level);
            Assert.Contains("فایروال ویندوز", row.Finding);
            // The rejected ID is not something a connection repair mends.
            Assert.Equal(DiagnosticLevel.Error, repaired.Results.Single(r => r.Title == RegistrationLog.RejectedTitle).Level);
        }

        [Fact]
        public void RegistrationFindingsFromLogExcerpts()
        {
            // A fixed time makes the stamps and the expected LastBad and LastTooFrequent values
            // exact.
            var t = new DateTime(2026, 12, 14, 10, 0, 0);
            Func<int, string> at = m => Stamp(t.AddMinutes(m));

            // Rejected, then accepted again: registered now.
            var back = RegistrationLog.Parse(at(0) + " [rendezvous-health] registration_response server=203.0.113.73:21116 result=Ok(ID_EXISTS)\n"
                + at(1) + " [id-conflict] detected id=987654321\n" + at(5) + " [server-status] registered=true\n");
            Assert.True(back.RegisteredNow);
            Assert.False(back.Rejected);
            Assert.True(back.Explicit);
            Assert.Contains("9876xxxxx", RegistrationLog.StateFinding(back));

            // Registered, then UDP timed out and TCP connected without an answer: not registered.
            var silent = RegistrationLog.Parse(at(0) + " [server-status] registered=true\n"
                + at(2) + " [rendezvous-health] registration_timeout transport=udp\n"
                + at(3) + " [rendezvous-health] tcp_connected server=203.0.113.73:21116\n"
                + at(4) + " [server-status] registered=false\n"
                + at(6) + " Software update API result: current_version=10.9.8.198, latest_version=10.9.7\n");
            Assert.False(silent.RegisteredNow);
            Assert.False(silent.Rejected);
            Assert.Equal(t.AddMinutes(4), silent.LastBad);
            Assert.True(silent.UdpBlockedTcpSilent);
            Assert.Contains("UDP", RegistrationLog.NotRegisteredFinding(silent));
            Assert.True(silent.UpdateServerOlder);
            Assert.NotNull(RegistrationLog.UpdateServerFinding(silent));

            // Ten TOO_FREQUENT answers: a clone, unless the replies are being lost.
            var frequent = new StringBuilder();
            // Ten TOO_FREQUENT replies, one minute apart, at minutes 0 to 9.
            for (int i = 0; i < 10; i++) frequent.Append(at(i)).Append(" RegisterPkResponse from 203.0.113.73:21116: Ok(TOO_FREQUENT)\n");
            var clone = RegistrationLog.Parse(frequent.ToString());
            Assert.False(clone.RepliesLost);
            Assert.True(RegistrationLog.LooksCloned(clone));
            // One unanswered TCP registration after the replies sets RepliesLost. With that set,
            // the same replies no longer count as a clone.
            var lost = RegistrationLog.Parse(frequent + at(11) + " [rendezvous-health] tcp_registration_not_answered server=203.0.113.73:21116\n");
            Assert.True(lost.RepliesLost);
            Assert.False(RegistrationLog.LooksCloned(lost));
            // LastTooFrequent is the tenth reply at minute 9, formatted without milliseconds.
            Assert.Equal("2026-12-14 10:09:00", RegistrationScan.Stamp(clone.LastTooFrequent));
        }
    }
}
