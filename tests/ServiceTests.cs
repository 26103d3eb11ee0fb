/*
 * Covers the run flow's service, DNS, firewall and leftover steps, using two fakes. FakeRun
 * implements IUnifiedOperations for a machine with nothing installed whose user picks check only.
 * Methods the flow should not reach throw, and every reported row is recorded as stage, status and
 * detail joined by bars. FakeService serves both service repair and finish operations over a
 * mutable MilelixServiceState. It records each action name in Calls, so tests can compare the
 * exact sequence of steps. Tests that change statics restore them in finally, one calls the
 * program's Main by reflection, and one answers DNS over a loopback UDP socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace PrilaVia.Tests
{
    public class ServiceTests
    {
        // A run on a machine with nothing installed where the user answers "check only".
        sealed class FakeRun : IUnifiedOperations
        {
            internal readonly List<string> Rows = new List<string>();
            /// <summary>
            /// Counts the flow's calls to ConfigureDns, so a test can show that a skip prevents the
            /// call.
            /// </summary>
            internal int DnsCalls;
            /// <summary>
            /// This is what Finish returns. A test can replace it to run the real finish step
            /// against a FakeService.
            /// </summary>
            internal Func<MilelixFinishOutcome> OnFinish = () => new MilelixFinishOutcome { Installed = true, Summary = "ok" };
            public void Report(string stage, string status, string detail) { Rows.Add(stage + "|" + status + "|" + detail); }
            public MaintenanceResult PrepareClock() { return new MaintenanceResult { Success = true, Message = "clock" }; }
            /// <summary>
            /// Calls the real UnifiedDns.Configure with this fake's Report, so whatever the skip
            /// switch does inside Configure also happens here.
            /// </summary>
            public MaintenanceResult ConfigureDns() { DnsCalls++; return UnifiedDns.Configure(null, Report); }
            public InstalledState Installed() { return new InstalledState(); }
            public InstallChoice ConfirmInstall(bool installed) { return InstallChoice.CheckOnly; }
            public string UnconfirmedInstall() { return null; }
            public void RememberUnconfirmedInstall(string version) { }
            /// <summary>
            /// The version checks and installs throw, so the test fails if the check-only answer
            /// lets the flow reach them.
            /// </summary>
            public UnifiedVersionResponse Check(string version) { throw new InvalidOperationException("not asked"); }
            public UnifiedVersionResponse Check64(string version) { throw new InvalidOperationException("not asked"); }
            public void WaitRetry() { }
            public MaintenanceResult RepairTime() { return new MaintenanceResult { Success = true, Message = "clock" }; }
            public MilelixUpdateResult Install(string current, UnifiedVersionResponse response) { throw new InvalidOperationException("not asked"); }
            public MilelixUpdateResult Install64(string current, UnifiedVersionResponse response) { throw new InvalidOperationException("not asked"); }
            public EditionVerdict Edition() { return new EditionVerdict(); }
            public bool ServerOs() { return false; }
            public MaintenanceResult FixFirewall() { return new MaintenanceResult { Success = true, Message = "firewall" }; }
            public MaintenanceResult CleanLeftovers() { return new MaintenanceResult { Success = true, Message = "leftovers" }; }
            public WrongCardOutcome FixWrongCard() { return null; }
            public MilelixFinishOutcome Finish() { return OnFinish(); }
            public DiagnosticRun Scan() { return null; }
        }

        // A service that stays as described; every step is recorded.
        sealed class FakeService : IMilelixServiceRepair, IMilelixFinishOperations
        {
            internal readonly List<string> Calls = new List<string>();
            internal MilelixServiceState State = new MilelixServiceState();
            internal bool InstallRegisters = true;
            MaintenanceResult record = new MaintenanceResult();
            /// <summary>
            /// Returns a copy, so nothing the flow does to what it reads changes State. Status is
            /// derived from Running.
            /// </summary>
            public MilelixServiceState Read()
            {
                return new MilelixServiceState { Executable = State.Executable, ServiceProgram = State.ServiceProgram, Exists = State.Exists,
                    Running = State.Running, Automatic = State.Automatic, Status = State.Running ? "Running" : "Stopped" };
            }
            public void Install(string executable)
            {
                Calls.Add("install");
                // With InstallRegisters false, the install is recorded but the service still does
                // not exist afterwards.
                if (InstallRegisters) { State.Exists = true; State.ServiceProgram = executable; }
            }
            public void SetAutomatic() { Calls.Add("auto"); State.Automatic = true; }
            public void Start() { Calls.Add("start"); State.Running = true; }
            public void Log(string text) { record.Log(text); }
            /// <summary>
            /// The finish step hands over its result here, and later Log calls write into that
            /// result.
            /// </summary>
            public IMilelixServiceRepair Service(MaintenanceResult r) { record = r; return this; }
            /// <summary>
            /// Records the call and returns 3 without changing State, so the next read still sees
            /// the service as before.
            /// </summary>
            public int RunElevatedHelper(MaintenanceResult r) { Calls.Add("helper"); return 3; }
            public bool ClientRunning(string executable) { return false; }
            public void StartClient(string executable) { Calls.Add("client"); }
        }

        /// <summary>
        /// This is the program path the fake service is compared against. One theory row passes its
        /// upper-case form.
        /// </summary>
        const string Exe = @"C:\Program Files\MilelixDesk\MilelixDesk.exe";

        [Fact]
        public void RunSkipsTheDnsStepAndNotesItWhenTheUserAsked()
        {
            var ops = new FakeRun();
            try
            {
                // SkipByUser is static, so the finally block must reset it or later tests would
                // run with DNS skipped.
                UnifiedDns.SkipByUser = true;
                var outcome = UnifiedFlow.Run(ops);
                Assert.Equal(0, ops.DnsCalls);
                Assert.Contains(outcome.Notes, n => n.StartsWith("اتصال و DNS: ") && n.Contains("DNS تغییر نکند"));
                Assert.Contains(ops.Rows, r => r.StartsWith("اتصال و DNS|اطلاع|"));
                Assert.True(outcome.Completed);
                // Called on its own while skipped, the step neither looks anything up nor changes anything.
                var direct = UnifiedDns.Configure(null, ops.Report);
                Assert.True(direct.Success);
                Assert.False(direct.Changed);
                Assert.Empty(direct.Lines);
            }
            finally { UnifiedDns.SkipByUser = false; }
        }

        [Fact]
        public void FinishStepWithoutTheServiceNeedsAttention()
        {
            // The client is installed but its service cannot be found, even after --install-service.
            var ops = new FakeService { InstallRegisters = false };
            // Executable is set, but this fake never registers a service. The finish step tries
            // the install once and still launches the client.
            ops.State.Executable = Exe;
            // The true argument runs the repair in this process, unlike the later call with false
            // that goes through the helper.
            var outcome = MilelixFinishStep.Run(ops, true);
            Assert.True(outcome.Installed);
            Assert.True(outcome.NeedsAttention);
            Assert.Contains("سرویس", outcome.Summary);
            Assert.Contains("پیدا نشد", outcome.Summary);
            Assert.Equal(new[] { "install", "client" }, ops.Calls);
            Assert.Contains(outcome.Lines, l => l.Contains("still not registered"));

            // Run reports it as needing attention.
            var run = new FakeRun { OnFinish = () => MilelixFinishStep.Run(new FakeService(), true) };
            var result = UnifiedFlow.Run(run, true);
            Assert.Contains(run.Rows, r => r.StartsWith("سرویس و اجرا|نیازمند بررسی|") && r.Contains("فایل برنامهٔ"));
            Assert.Contains(result.Warnings, w => w.StartsWith("سرویس و اجرا: "));

            // Not elevated, the elevated helper does the repair and this process only reads.
            var plain = new FakeService();
            plain.State.Executable = Exe;
            // Not elevated, the helper is called instead of install, auto or start. The fake
            // helper changes nothing, so the service still needs attention.
            var fromHelper = MilelixFinishStep.Run(plain, false);
            Assert.Equal(new[] { "helper", "client" }, plain.Calls);
            Assert.True(fromHelper.NeedsAttention);
        }

        [Fact]
        public void ElevatedHelperArgumentRunsTheServiceRepairAndLogsIt()
        {
            // Main hands --finish-service-elevated to the helper before any window; with no program
            // file on this machine it ends with code 2 and says why in the log it was given.
            var log = Path.Combine(Path.GetTempPath(), "finish-" + Guid.NewGuid().ToString("N") + ".txt");
            // Main is non-public and static, so it is found by reflection on the assembly that
            // holds UnifiedForm.
            var main = typeof(UnifiedForm).Assembly.GetType("PrilaVia.UnifiedProgram")
                .GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            try
            {
                // The log flag is joined directly to the path as one argument. Exit code 2 is what
                // this test expects when no program file is found.
                Assert.Equal(2, main.Invoke(null, new object[] { new[] { MilelixFinishStep.HelperFlag, MilelixFinishStep.LogFlag + log } }));
                Assert.Contains(File.ReadAllLines(log), l => l.Contains("program file was not found"));
            }
            finally { File.Delete(log); }
        }

        /// <summary>
        /// Columns are exists, same program, automatic, running, elevated and expected calls. A
        /// missing service gets install, auto and start, and one pointing at another program gets
        /// only install. A registered but manual, stopped service gets auto and start. A healthy
        /// one gets nothing, and without elevation nothing is done.
        /// </summary>
        [Theory]
        [InlineData(false, false, false, false, true, "install,auto,start")]
        [InlineData(true, false, true, true, true, "install")]
        [InlineData(true, true, false, false, true, "auto,start")]
        [InlineData(true, true, true, true, true, "")]
        [InlineData(false, false, false, false, false, "")]
        public void ServiceRepairDecidesFromWhatItReads(bool exists, bool sameProgram, bool automatic, bool running, bool elevated, string expected)
        {
            var steps = new FakeService();
            steps.State = new MilelixServiceState { Executable = Exe, Exists = exists, Automatic = automatic, Running = running,
                ServiceProgram = exists ? (sameProgram ? Exe.ToUpperInvariant() : @"C:\Old\MilelixDesk.exe") : null };
            int changed = 0;
            // The callback counts changes, and the count must equal the number of recorded steps.
            MilelixServiceRepairFlow.Run(steps, elevated, () => changed++);
            Assert.Equal(expected, string.Join(",", steps.Calls));
            Assert.Equal(steps.Calls.Count, changed);
        }

        [Fact]
        public void ServiceRepairWithoutTheProgramFileTouchesNothing()
        {
            var steps = new FakeService();
            // With no Executable in the state, the callback throws, proving that no change is made
            // and no step is taken.
            MilelixServiceRepairFlow.Run(steps, true, () => { throw new InvalidOperationException("nothing changes"); });
            Assert.Empty(steps.Calls);
        }

        [Fact]
        public void RestoreWithoutABackupSaysSoAndAKeptBackupReadsBack()
        {
            // Saves the real backup path. The test points it at a fresh folder and restores it in
            // finally.
            var saved = MilelixDnsRepair.BackupPath;
            var folder = Path.Combine(Path.GetTempPath(), "dns-" + Guid.NewGuid().ToString("N"));
            try
            {
                MilelixDnsRepair.BackupPath = Path.Combine(folder, "DnsBackup.txt");
                // The folder does not exist yet, so Restore finds no backup and reports failure
                // with nothing changed.
                var none = MilelixDnsRepair.Restore();
                Assert.False(none.Success);
                Assert.False(none.Changed);
                Assert.Contains("پیدا نشد", none.Message);

                // The first backup is kept: it holds the settings from before any change.
                var card = new MilelixDnsRepair.CardDns { Card = "Ethernet 2", Id = "{1234}" };
                card.Servers.AddRange(new[] { "192.0.2.1", "192.0.2.2" });
                // Save returns true for the first backup and false for the second, which leaves
                // the stored file as it was.
                Assert.True(MilelixDnsRepair.Save(card));
                Assert.False(MilelixDnsRepair.Save(new MilelixDnsRepair.CardDns { Card = "Wi-Fi", Dhcp = true }));
                var back = MilelixDnsRepair.Parse(File.ReadAllText(MilelixDnsRepair.BackupPath));
                Assert.Equal("Ethernet 2", back.Card);
                Assert.False(back.Dhcp);
                Assert.Equal(new[] { "192.0.2.1", "192.0.2.2" }, back.Servers);
                // The backup text round-trips through Format and Parse, keeping DHCP mode as well
                // as a static server list.
                Assert.True(MilelixDnsRepair.Parse(MilelixDnsRepair.Format(new MilelixDnsRepair.CardDns { Card = "Wi-Fi", Dhcp = true })).Dhcp);
                // A static mode with an empty server list is rejected as invalid data.
                Assert.Throws<InvalidDataException>(() => MilelixDnsRepair.Parse("card=Wi-Fi\nmode=static\nservers=\n"));

                File.WriteAllText(MilelixDnsRepair.BackupPath, "garbage");
                var unreadable = MilelixDnsRepair.Restore();
                Assert.False(unreadable.Success);
                Assert.Contains("خوانا نیست", unreadable.Message);
                // HasBackup is still true here, although Restore cannot read the file.
                Assert.True(MilelixDnsRepair.HasBackup);
            }
            finally
            {
                MilelixDnsRepair.BackupPath = saved;
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void PerformanceLineIsProduced()
        {
            var line = UnifiedPerformance.Run();
            // The line must mention memory, a process count and the CPU priority. The exact
            // numbers depend on the machine.
            Assert.Matches(new Regex(@"حافظه.*\d+ فرایند"), line);
            Assert.Contains("اولویت CPU", line);
        }

        [Fact]
        public async Task ResolverCheckNeedsAnAnswerToItsOwnQuery()
        {
            // The query starts with the standard DNS header: the 16-bit ID 0x1234, then flags 0x01
            // 0x00, where only recursion desired is set.
            var query = UnifiedDns.Query("rs-th-01.relay-service.example", 0x1234);
            Assert.Equal(new byte[] { 0x12, 0x34, 0x01, 0x00 }, query.Take(4).ToArray());
            // Builds a reply from the query by setting the two flag bytes and the low byte of the
            // answer count.
            Func<byte, byte, int, byte[]> reply = (flags, rcode, answers) =>
            {
                var r = (byte[])query.Clone();
                r[2] = flags; r[3] = rcode; r[7] = (byte)answers;
                return r;
            };
            // The low four bits of byte 3 are the response code, so 0x80 is no error and 0x83 is
            // code 3. A reply is accepted here with no error and one answer.
            Assert.True(UnifiedDns.Answered(reply(0x81, 0x80, 1), 0x1234));
            Assert.False(UnifiedDns.Answered(reply(0x81, 0x83, 0), 0x1234));   // no such name

            // A loopback resolver that answers is taken; a silent one is not.
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Port 0 let the system choose a free port, which is read back here.
                var endpoint = (IPEndPoint)server.Client.LocalEndPoint;
                // Answers exactly one query by echoing it with response flags and one answer, so
                // the second lookup gets no reply.
                var answer = Task.Run(() =>
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var q = server.Receive(ref from);
                    q[2] = 0x81; q[3] = 0x80; q[7] = 1;
                    server.Send(q, q.Length, from);
                });
                Assert.True(UnifiedDns.Answers(endpoint, "rs-th-01.relay-service.example", 2000));
                await answer;
                // The 300 ms timeout bounds the wait on the socket that now stays silent.
                Assert.False(UnifiedDns.Answers(endpoint, "rs-th-01.relay-service.example", 300));
            }
        }

        [Fact]
        public void FirewallPortsComeFromThePortRule()
        {
            string tcp, udp;
            // Each TCP range spans five ports, and the UDP list holds the second port of each
            // range, so 21115-21119 gives UDP 21116. Port 443 is TCP only.
            UnifiedFirewall.Ports(MilelixServers.PortRule, out tcp, out udp);
            Assert.Equal("11115-11119,12115-12119,21115-21119,22115-22119,23115-23119,31115-31119,32115-32119,41115-41119,443", tcp);
            Assert.Equal("11116,12116,21116,22116,23116,31116,32116,41116", udp);
        }

        [Fact]
        public void LeftoverIsAnAppCommandWhoseProgramIsGone()
        {
            var folder = Path.Combine(Path.GetTempPath(), "left-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var present = Path.Combine(folder, "MilelixDesk.exe");
                File.WriteAllText(present, "");
                // A quoted command whose program file exists is not a leftover.
                Assert.False(UnifiedLeftovers.Stale("\"" + present + "\" --tray"));
                Assert.True(UnifiedLeftovers.Stale("\"" + Path.Combine(folder, "gone", "MilelixDesk.exe") + "\" --tray"));
                // An unquoted path followed by arguments is also read up to the program, and a
                // missing MilelixDesk2.exe counts as stale.
                Assert.True(UnifiedLeftovers.Stale(Path.Combine(folder, "MilelixDesk2.exe") + " --service"));
                // A missing program with another name is not stale, and neither is a null command.
                Assert.False(UnifiedLeftovers.Stale(Path.Combine(folder, "other.exe")));
                Assert.False(UnifiedLeftovers.Stale(null));
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
