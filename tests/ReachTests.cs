/*
 * Tests the server-reach diagnostics. One test probes endpoints over real loopback sockets and
 * judges the results into a row state. Another repairs a wrong network card through the
 * IWrongCardOps double FakeCard, whose fields script each answer. Others parse server text, gather
 * endpoints from config values and log lines, and place a block from firewall, route and trace
 * facts, all fed canned route-table and trace text. The last judges TCP and UDP reply exchanges
 * into a verdict.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PrilaVia.Tests
{
    public class ReachTests
    {
        // Run's reach stage on loopback: 127.0.0.1 answers, nothing listens on 127.0.0.2, so that address alone fails;
        // an endpoint without an IPv4 address (here an IPv6 literal, so no DNS query leaves the machine) counts as unresolved.
        [Fact]
        public void ReachStageProbesLoopbackAndJudgesTheRefusedAddress()
        {
            // Listens on a loopback port chosen by the system, giving one address that answers.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var free = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            free.Start();
            var closed = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var folder = Path.Combine(Path.GetTempPath(), "reach-" + Guid.NewGuid().ToString("N"));
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var endpoints = new List<ReachEndpoint>
                {
                    new ReachEndpoint { Host = "127.0.0.1", Port = port, Source = "app", IdServer = true },
                    new ReachEndpoint { Host = "127.0.0.2", Port = closed, Source = "app" },
                    new ReachEndpoint { Host = "::1", Port = port, Source = "app" },
                };
                // One probe is returned per endpoint, three here, and each is found afterwards by
                // its resolved IP or endpoint host.
                var probes = NativeServerReach.ProbeAll(endpoints);
                Assert.Equal(3, probes.Count);
                Assert.True(probes.Single(p => p.Ip == "127.0.0.1").Ok);
                var refused = probes.Single(p => p.Ip == "127.0.0.2");
                Assert.False(refused.Ok);
                // 10061 is the Winsock connection-refused code.
                Assert.Equal(10061, refused.Error);
                Assert.True(probes.Single(p => p.Endpoint.Host == "::1").DnsFailed);

                var log = new List<string>();
                // The folder factory creates the folder only if it is invoked, so the folder's
                // absence later shows that nothing was gathered.
                var outcome = MilelixServerReachFix.Judge(probes, endpoints.Count, true, log.Add,
                    () => { Directory.CreateDirectory(folder); return folder; }, MilelixServerReachFix.Gather);
                // The server refuses by itself: nothing to repair on this PC, so the row is information only.
                Assert.Equal(ExtraState.Info, outcome.State);
                Assert.Contains("127.0.0.2", outcome.Message);
                Assert.Contains("Connection refused", outcome.Message);
                Assert.Contains(log, l => l.StartsWith("Verdict 127.0.0.2: Server", StringComparison.Ordinal));
                Assert.False(Directory.Exists(folder));

                // Every endpoint answering is healthy; none answering is a plain attention row.
                var ok = probes.Where(p => p.Ok).ToList();
                // Only the answering probe, with an endpoint count of 1, gives Healthy. Only the
                // refused one gives Attention.
                Assert.Equal(ExtraState.Healthy, MilelixServerReachFix.Judge(ok, 1, true, log.Add, () => folder, MilelixServerReachFix.Gather).State);
                Assert.Equal(ExtraState.Attention, MilelixServerReachFix.Judge(new List<ReachProbe> { refused }, 1, true, log.Add, () => folder, MilelixServerReachFix.Gather).State);
            }
            finally { listener.Stop(); if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        /// <summary>
        /// Scripted card operations. Option is the direct-option value, and Reaching lists the
        /// local addresses, or "default" for a null one, that reach the server. FailEdit makes
        /// TurnOff throw, and Done records backup and turn-off in order.
        /// </summary>
        sealed class FakeCard : IWrongCardOps
        {
            internal string Option = "Y";
            internal List<MilelixWrongCard.Link> Links = new List<MilelixWrongCard.Link>();
            internal HashSet<string> Reaching = new HashSet<string> { "default", "192.168.1.5" };
            internal bool FailEdit;
            internal List<string> Done = new List<string>();
            public string DirectOption() { return Option; }
            public List<MilelixWrongCard.Link> ServiceLinks() { return Links; }
            public string DefaultCard() { return "192.168.1.5"; }
            public bool Reaches(string local, string host, int port) { return Reaching.Contains(local ?? "default"); }
            public string Backup() { Done.Add("backup"); return "C:\\backup"; }
            /// <summary>
            /// On success the option flips to N. With FailEdit set, IOException "locked" is thrown
            /// before anything is recorded.
            /// </summary>
            public void TurnOff() { if (FailEdit) throw new IOException("locked"); Done.Add("off"); Option = "N"; }
            public void Log(string text) { }
        }

        [Fact]
        public void WrongCardIsTurnedOffOnlyWhenTheServiceCardCannotReachAndTheDefaultCan()
        {
            var link = new MilelixWrongCard.Link { Local = "10.9.0.2", Remote = "203.0.113.73", Port = 21116, State = "SYN_SENT" };
            var fixedOps = new FakeCard { Links = { link } };
            var outcome = MilelixWrongCard.Run(fixedOps);
            Assert.Equal(WrongCardState.Fixed, outcome.State);
            Assert.True(outcome.Edited);
            Assert.Equal("C:\\backup", outcome.BackupFolder);
            // The backup is made before the option is turned off.
            Assert.Equal(new[] { "backup", "off" }, fixedOps.Done);
            Assert.Contains("10.9.0.2", outcome.Message);

            // With no direct option to turn off, the result is NotFound.
            Assert.Equal(WrongCardState.NotFound, MilelixWrongCard.Run(new FakeCard { Option = null, Links = { link } }).State);
            // The service's link uses the default card: nothing wrong.
            var right = new FakeCard { Links = { new MilelixWrongCard.Link { Local = "192.168.1.5", Remote = "203.0.113.73", Port = 21116 } } };
            Assert.Equal(WrongCardState.NotFound, MilelixWrongCard.Run(right).State);
            // With no service links at all, the result is Unrelated.
            Assert.Equal(WrongCardState.Unrelated, MilelixWrongCard.Run(new FakeCard()).State);
            // The server is out of reach from every card: not a card problem.
            var nowhere = new FakeCard { Links = { link }, Reaching = new HashSet<string>() };
            Assert.Equal(WrongCardState.Unrelated, MilelixWrongCard.Run(nowhere).State);
            // Nothing was backed up or edited.
            Assert.Empty(nowhere.Done);

            var locked = new FakeCard { Links = { link }, FailEdit = true };
            outcome = MilelixWrongCard.Run(locked);
            // A failing edit gives Attention, with Edited false and the exception text in the
            // message.
            Assert.Equal(WrongCardState.Attention, outcome.State);
            Assert.False(outcome.Edited);
            Assert.Contains("locked", outcome.Message);
        }

        /// <summary>
        /// Port 21116 is used when none is given, and surrounding spaces are trimmed. IPv6 parses
        /// bare or bracketed with a port. An octet above 255, a port above 65535, an unclosed
        /// bracket, an underscore in the name or empty text all fail.
        /// </summary>
        [Theory]
        [InlineData("rs.dorsandesk.example", true, "rs.dorsandesk.example", 21116)]
        [InlineData(" 203.0.113.41:12116 ", true, "203.0.113.41", 12116)]
        [InlineData("[2001:db8::1]:21117", true, "2001:db8::1", 21117)]
        [InlineData("2001:db8::1", true, "2001:db8::1", 21116)]
        [InlineData("999.1.1.1:21116", false, null, 0)]
        [InlineData("host:70000", false, null, 0)]
        [InlineData("[2001:db8::1", false, null, 0)]
        [InlineData("bad_name:21116", false, null, 0)]
        [InlineData("", false, null, 0)]
        public void TryParseServerSplitsHostAndPort(string text, bool ok, string host, int port)
        {
            string h; int p;
            Assert.Equal(ok, MilelixWrongCard.TryParseServer(text, out h, out p));
            // Host and port are only checked when parsing succeeded.
            if (!ok) return;
            Assert.Equal(host, h);
            Assert.Equal(port, p);
        }

        [Fact]
        public void EndpointsComeFromConfigValuesAndOurLogLines()
        {
            // The config value holds a URL and a comma-separated name, which come out lowercased.
            // The ID server at 21116 also gets a 21115 entry marked AuxOf 21116. The second list's
            // address is expected at 21117 and is not an ID server.
            var list = MilelixServerReach.Endpoints(new[] { "https://203.0.113.99/, Node-1.dorsandesk.example:22116" }, new[] { "203.0.113.98" },
                new[] { "[x] rendezvous=203.0.113.97:21116 ok", "server=evil.example:21116", "relay_server=203.0.113.96:21118", "server=bad_host:21116" });
            Func<string, ReachEndpoint> at = t => list.SingleOrDefault(e => e.Text == t);
            Assert.True(at("203.0.113.99:21116").IdServer);
            Assert.Equal("app", at("203.0.113.99:21116").Source);
            Assert.Equal(21116, at("203.0.113.99:21115").AuxOf);
            Assert.Equal("app", at("node-1.dorsandesk.example:22116").Source);
            Assert.False(at("203.0.113.98:21117").IdServer);
            // The rendezvous and relay_server log lines are picked up with source "log". The
            // server= lines with evil or bad hosts are not.
            Assert.Equal("log", at("203.0.113.97:21116").Source);
            Assert.Equal("log", at("203.0.113.96:21118").Source);
            Assert.DoesNotContain(list, e => e.Host.Contains("evil") || e.Host.Contains("bad"));
            // A built-in endpoint is present alongside the collected ones.
            Assert.Contains(list, e => e.Text == "203.0.113.73:21116" && e.Source == "built-in");
        }

        /// <summary>
        /// Builds a failed probe to port 21116 that took 4000 ms unless told otherwise.
        /// </summary>
        static ReachProbe Probe(string ip, int error, long ms = 4000)
        {
            return new ReachProbe { Ip = ip, Error = error, Ms = ms, Endpoint = new ReachEndpoint { Host = ip, Port = 21116 } };
        }

        const string Ip = "203.0.113.41";

        [Theory]
        [InlineData("firewall", "ThisPc")]
        [InlineData("route", "ThisPc")]
        [InlineData("own", "ThisPc")]
        [InlineData("general", "ThisPc")]
        [InlineData("router", "LocalRouter")]
        [InlineData("isp", "Beyond")]
        [InlineData("stops", "Beyond")]
        [InlineData("refused", "Server")]
        [InlineData("reached", "Unknown")]
        [InlineData("nothing", "Unknown")]
        public void DecidePlacesTheBlock(string kind, string place)
        {
            // Five endpoints work, so this one address stands out. The own address and gateway let
            // Decide tell this PC and the local router apart in the traces.
            var f = new ReachFacts { Ip = Ip, WorkingEndpoints = 5, OwnAddresses = { "192.168.1.5" }, DefaultGateways = { "192.168.1.1" } };
            // The refused case uses 10061; every other kind uses 10060, the Winsock time-out code.
            f.Probes.Add(Probe(Ip, kind == "refused" ? 10061 : 10060));
            // A reference trace to another address passes the gateway and two further hops, so the
            // path beyond this PC is known to work.
            f.Reference = MilelixServerReach.ParseTrace(MilelixServerReach.Reference,
                "  1    <1 ms    <1 ms    <1 ms  192.168.1.1\r\n  2     8 ms     9 ms     8 ms  198.51.100.1\r\n  3    20 ms    21 ms    20 ms  203.0.113.14\r\n");
            var hop = "  1    <1 ms    <1 ms    <1 ms  192.168.1.1\r\n";
            switch (kind)
            {
                // Each case adds one fact. The "refused" and "nothing" kinds add none and rest on
                // the probe error and the reference alone.
                case "firewall": f.FirewallBlocks.Add(new ReachFacts.FirewallBlock { Name = "Block servers", Id = "{1}" }); break;
                case "route":
                    // The table has a default route through the gateway and an on-link route for
                    // the server's /24 through 10.8.0.2. CoveringRoutes should keep the on-link
                    // route, and Where must name it.
                    f.CoveringRoutes.AddRange(MilelixServerReach.CoveringRoutes(MilelixServerReach.ParseRoutes(
                        "          0.0.0.0          0.0.0.0      192.168.1.1      192.168.1.5     25\r\n      203.0.113.0    255.255.255.0         On-link        10.8.0.2    5\r\n"), Ip));
                    break;
                case "own": f.Trace = MilelixServerReach.ParseTrace(Ip, "  1  192.168.1.5  reports: Destination host unreachable.\r\n"); break;
                case "general": f.Trace = MilelixServerReach.ParseTrace(Ip, "  1  General failure.\r\n"); break;
                case "router": f.Trace = MilelixServerReach.ParseTrace(Ip, "  1  192.168.1.1  reports: Destination net unreachable.\r\n"); break;
                // A failure reported by the second hop, past the local gateway, places the block
                // Beyond.
                case "isp": f.Trace = MilelixServerReach.ParseTrace(Ip, hop + "  2  198.51.100.1  reports: Destination net unreachable.\r\n"); break;
                case "stops": f.Trace = MilelixServerReach.ParseTrace(Ip, hop + "  2     8 ms     9 ms     8 ms  198.51.100.1\r\n  3     *        *        *     Request timed out.\r\n"); break;
                // A trace that reaches the server while the TCP probe timed out leaves the place
                // Unknown.
                case "reached": f.Trace = MilelixServerReach.ParseTrace(Ip, hop + "  2    20 ms    21 ms    20 ms  " + Ip + "\r\n"); break;
            }
            var v = MilelixServerReach.Decide(f);
            Assert.Equal(place, v.Place.ToString());
            // Every verdict must carry repair steps.
            Assert.False(string.IsNullOrEmpty(v.Steps));
            if (kind == "route") Assert.Contains("203.0.113.0 mask 255.255.255.0 gateway On-link interface 10.8.0.2", v.Where);
        }

        static ReplyExchange Exchange(bool connected, bool key, bool nat, int sent, int answered)
        {
            return new ReplyExchange { Endpoint = new ReachEndpoint { Host = "203.0.113.73", Port = 21116 }, Ip = "203.0.113.73",
                TcpConnected = connected, KeyOffer = key, TestNatAnswered = nat, UdpSent = sent, UdpAnswered = answered };
        }

        [Fact]
        public void ReplyProbeVerdictsOverExchanges()
        {
            // A case with no TCP connection is NotTested. A connection that brings neither a key
            // offer nor a test-NAT answer is TcpLost, and answers in only some exchanges give
            // TcpPartial.
            Func<ReplyExchange[], ReplyVerdict> decide = x => MilelixReplyProbe.Decide(x);
            Assert.Equal(ReplyVerdict.NotTested, decide(new[] { Exchange(false, false, false, 3, 3) }));
            Assert.Equal(ReplyVerdict.TcpLost, decide(new[] { Exchange(true, false, false, 3, 3) }));
            Assert.Equal(ReplyVerdict.TcpPartial, decide(new[] { Exchange(true, false, true, 3, 3), Exchange(true, false, false, 3, 3) }));
            // A key offer alone is a TCP reply that reached this PC.
            Assert.Equal(ReplyVerdict.Ok, decide(new[] { Exchange(true, true, false, 3, 3) }));
            // All three UDP datagrams unanswered is UdpLost. One answered in one exchange and none
            // in another gives UdpFirstOnly. A single unanswered datagram still counts as Ok.
            Assert.Equal(ReplyVerdict.UdpLost, decide(new[] { Exchange(true, true, true, 3, 0) }));
            Assert.Equal(ReplyVerdict.UdpFirstOnly, decide(new[] { Exchange(true, true, true, 3, 1), Exchange(true, true, true, 3, 0) }));
            Assert.Equal(ReplyVerdict.Ok, decide(new[] { Exchange(true, true, true, 1, 0) }));
        }
    }
}
