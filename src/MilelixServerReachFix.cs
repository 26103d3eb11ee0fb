/*
 * Finds out whether this PC can reach the desktop app's servers, and where any block lies. Run
 * collects server addresses from the readable app config files, from the live server list and from
 * recent app log lines, probes every endpoint, then hands the results to Judge. Judge sorts out
 * the addresses that are unreachable, moved, or failing only on some ports. For up to MaxTraced
 * blocked addresses it calls a gather delegate for facts, decides a verdict and lets Repair
 * disable firewall rules or delete persistent routes. An Evidence object carries the gathered
 * facts and one lazily created backup folder, which all repairs in a run share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PrilaVia
{
    // The unified run's server reach step: probes the servers, finds where a block is and repairs what is on this PC.
    internal static class MilelixServerReachFix
    {
        /// <summary>
        /// At most this many unreachable addresses get the slow evidence (traces) in one run.
        /// </summary>
        internal const int MaxTraced = 4;
        /// <summary>
        /// AppLogLines reads at most the LogFiles newest log files and keeps at most the last
        /// LogTail lines of each, so at most 5 × 3000 = 15000 lines in all.
        /// </summary>
        const int LogFiles = 5, LogTail = 3000;

        /// <summary>
        /// backupFolder creates a private folder for backups taken before a repair.
        /// </summary>
        internal static ExtraOutcome Run(Action<string> log, Func<string> backupFolder)
        {
            bool configRead;
            var rendezvous = new List<string>();
            var relays = new List<string>();
            // configRead ends up true once any config file was decoded; Judge passes it on to
            // MovedAddresses.
            ReadOptions(log, rendezvous, relays, out configRead);
            var live = MilelixServers.FetchLive(4000);
            log(live == null ? "Live server list: not fetched" : "Live server list: " + live.Rendezvous.Count + " rendezvous, " + live.Relays.Count + " relays");
            // The config options, app log lines and live list (possibly null) all feed one
            // endpoint list, and each endpoint gets one probe.
            var endpoints = MilelixServerReach.Endpoints(rendezvous, relays, AppLogLines(log), live);
            var probes = NativeServerReach.ProbeAll(endpoints);
            foreach (var p in probes)
                log("Probe " + p.Endpoint.Text + " (" + p.Endpoint.Source + ") ip=" + (p.Ip ?? "-") + ": " +
                    (p.Ok ? "ok" : p.DnsFailed ? "name not resolved" : p.Error.ToString(CultureInfo.InvariantCulture) + " " + p.ErrorName) + " " + p.Ms + " ms");
            // Gather is the real evidence source; Judge calls it only when at least one blocked
            // address remains.
            return Judge(probes, endpoints.Count, configRead, log, backupFolder, Gather);
        }

        /// <summary>
        /// Everything after the probes: the unreachable addresses, their facts (gather), the verdict and the repairs.
        /// </summary>
        internal static ExtraOutcome Judge(IList<ReachProbe> probes, int endpointCount, bool configRead, Action<string> log, Func<string> backupFolder,
            Func<IList<string>, IList<ReachProbe>, Action<string>, Evidence> gather)
        {
            var i = CultureInfo.InvariantCulture;
            var working = probes.Count(p => p.Ok);
            // With no working probe there is nothing to compare against, so the method returns
            // before evidence or repairs. The "no server name found" hint needs a non-empty probe
            // list, because All on an empty list would be true.
            if (working == 0)
                return new ExtraOutcome
                {
                    State = ExtraState.Attention,
                    Message = "هیچ‌یک از " + endpointCount.ToString(i) + " مقصد سرورهای درسان‌دسک از این رایانه وصل نشد" +
                        (probes.Count > 0 && probes.All(p => p.DnsFailed || p.Ip == null) ? " (نام هیچ سروری پیدا نشد)" : "") +
                        "؛ اینترنت این رایانه قطع است یا فایروال، VPN یا فیلتر شبکه همهٔ سرورها را می‌بندد. اتصال اینترنت را بررسی کنید، VPN یا فیلترشکن را ببندید و در شبکهٔ اداری از مدیر شبکه بخواهید " + MilelixServers.OpenRule + " را باز کند.",
                };

            var failing = MilelixServerReach.FailingAddresses(probes);
            var moved = MilelixServerReach.MovedAddresses(probes, failing, configRead);
            // Addresses judged moved only add info notes; the remaining failing addresses count as
            // blocked.
            var blocked = failing.Except(moved).ToList();
            var notes = moved.Select(MilelixServerReach.MovedFinding).ToList();
            var portOnly = MilelixServerReach.PortOnlyFailures(probes);
            var healthy = working.ToString(i) + " مقصد از سرورهای درسان‌دسک از این رایانه وصل شد.";
            // With nothing blocked and no port failures, the state is Healthy without notes and
            // Info with them; the message is the healthy sentence followed by the notes.
            if (blocked.Count == 0 && portOnly.Count == 0)
                return new ExtraOutcome { State = notes.Count == 0 ? ExtraState.Healthy : ExtraState.Info, Message = string.Join(" ", new[] { healthy }.Concat(notes).ToArray()) };

            var attention = new List<string>();
            var info = new List<string>(notes);
            var repairs = new List<string>();
            // Port-only failures give one attention entry per IP, listing that IP's failing
            // probes.
            foreach (var group in portOnly.GroupBy(p => p.Ip))
                attention.Add("از " + group.Key + " فقط برخی درگاه‌ها وصل نمی‌شوند (" + MilelixServerReach.ProbeText(group) + ")؛ فایروال یا مودم این درگاه‌ها را می‌بندد. در شبکهٔ اداری از مدیر شبکه بخواهید " + MilelixServers.OpenRule + " را باز کند.");

            // Only the first MaxTraced blocked addresses are traced. For example, 6 blocked
            // addresses give 4 traced; the other 2 have no facts and get the plain TCP message
            // below.
            var traced = blocked.Take(MaxTraced).ToList();
            // gather is skipped when only port-only failures exist, leaving evidence null.
            var evidence = traced.Count == 0 ? null : gather(traced, probes, log);
            foreach (var ip in blocked)
            {
                var mine = probes.Where(p => p.Ip == ip).ToList();
                if (evidence == null || !evidence.Facts.ContainsKey(ip))
                {
                    attention.Add("اتصال TCP این رایانه به " + ip + " برقرار نمی‌شود (" + MilelixServerReach.ProbeText(mine) + ").");
                    continue;
                }
                var facts = evidence.Facts[ip];
                var verdict = MilelixServerReach.Decide(facts);
                var finding = MilelixServerReach.Finding(facts, verdict);
                log("Verdict " + ip + ": " + verdict.Place + " | " + finding + " | " + verdict.Steps);
                string repair = null, failure = null;
                // An exception from Repair becomes the failure text, so the remaining addresses
                // are still judged.
                try { repair = Repair(facts, verdict, evidence, log, backupFolder, ref failure); }
                catch (Exception ex) { failure = ex.GetBaseException().Message; }
                // The repair counts only when probes of this very address were made again and all connected.
                var again = repair == null ? null : NativeServerReach.ProbeAll(mine.Select(p => p.Endpoint).ToList()).Where(p => p.Ip == ip).ToList();
                // again.Count > 0 is required because All is true on an empty list. If the new
                // probes resolve to other IPs, the repair does not count.
                if (again != null && again.Count > 0 && again.All(p => p.Ok))
                {
                    repairs.Add(repair + " اتصال به " + ip + " اکنون برقرار است.");
                    continue;
                }
                // A repair that ran but did not restore the connection is still mentioned,
                // together with any failure text.
                var text = finding + " راه‌حل: " + verdict.Steps + (repair != null ? " (" + repair + " ولی اتصال هنوز برقرار نشد.)" : "") +
                    (failure != null ? " (اصلاح خودکار ممکن نشد: " + failure + ")" : "");
                // A server that refuses by itself needs nothing on this PC.
                if (verdict.Place == BlockPlace.Server) info.Add(text); else attention.Add(text);
            }
            // Repairs come first in the message, then the problems that need action, then notes.
            var message = string.Join(" ", repairs.Concat(attention).Concat(info).ToArray());
            // Attention wins over Fixed, and Fixed wins over Info.
            return new ExtraOutcome
            {
                State = attention.Count > 0 ? ExtraState.Attention : repairs.Count > 0 ? ExtraState.Fixed : ExtraState.Info,
                Message = message,
            };
        }

        // The repairs the verdict texts promise: a blocking firewall rule is disabled, a persistent route that sends
        // the address elsewhere is deleted, each only after a backup. Null when nothing was repaired.
        static string Repair(ReachFacts facts, ReachVerdict verdict, Evidence evidence, Action<string> log, Func<string> backupFolder, ref string failure)
        {
            // Only verdicts placing the block on this PC are repaired here.
            if (verdict.Place != BlockPlace.ThisPc) return null;
            // Firewall blocks take precedence: when any exist, routes are not touched in this
            // call.
            if (facts.FirewallBlocks.Count > 0)
            {
                // The backup folder is created at most once per run, on the first repair that
                // needs it.
                var folder = evidence.Folder(backupFolder);
                var file = Path.Combine(folder, "firewall.wfw");
                // A firewall export made earlier in the same run is reused, so the backup holds
                // the state before the first change.
                if (!File.Exists(file))
                {
                    var export = NativeServerReach.RunPartial(NativeServerReach.System32("netsh.exe"), "advfirewall export \"" + file + "\"", 30000);
                    log("Firewall export " + file + ": exit=" + export.ExitCode);
                    // A failed export returns before any rule is touched.
                    if (export.ExitCode != 0 || !File.Exists(file)) { failure = "پشتیبان فایروال ساخته نشد؛ چیزی تغییر نکرد"; return null; }
                }
                foreach (var rule in facts.FirewallBlocks)
                {
                    // The rule name goes inside PowerShell single quotes, where each embedded
                    // quote is written twice.
                    var run = NativeServerReach.RunPartial(PowerShell, "-NoProfile -NonInteractive -Command \"Disable-NetFirewallRule -Name '" + rule.Id.Replace("'", "''") + "'\"", 30000);
                    log("Disable firewall rule " + rule.Id + " (" + rule.Name + "): exit=" + run.ExitCode + " " + (run.Output ?? "").Trim());
                    // The loop stops at the first rule that fails; rules disabled before it stay
                    // disabled, and failure names the rule that failed.
                    if (run.ExitCode != 0) { failure = "قانون «" + rule.Name + "» غیرفعال نشد"; return null; }
                }
                return "قانون فایروال ویندوز «" + string.Join("»، «", facts.FirewallBlocks.Select(r => r.Name).ToArray()) + "» که " + facts.Ip +
                    " را می‌بست غیرفعال شد (پشتیبان فایروال: " + file + ").";
            }
            // Only persistent routes covering the address are deleted.
            var persistent = facts.CoveringRoutes.Where(r => r.Persistent).ToList();
            if (persistent.Count == 0) return null;
            var backup = Path.Combine(evidence.Folder(backupFolder), "routes.txt");
            // The backup is the route print output gathered earlier, written as UTF-8 without a
            // BOM and only once per folder. If route print failed, the file is empty.
            if (!File.Exists(backup)) File.WriteAllText(backup, evidence.RoutesText ?? "", new UTF8Encoding(false));
            log("Routes backup " + backup);
            foreach (var route in persistent)
            {
                // Destination, mask and gateway together pick the one route to delete.
                var run = NativeServerReach.RunPartial(NativeServerReach.System32("route.exe"), "delete " + route.Destination + " mask " + route.Mask + " " + route.Gateway, 15000);
                log("Delete route " + route.Text + ": exit=" + run.ExitCode + " " + (run.Output ?? "").Trim());
                if (run.ExitCode != 0) { failure = "مسیر " + route.Destination + " حذف نشد"; return null; }
            }
            return "مسیر دائمی ویندوز (" + string.Join("، ", persistent.Select(r => r.Text).ToArray()) + ") که " + facts.Ip + " را به جای اینترنت به جای دیگری می‌فرستاد حذف شد (پشتیبان جدول مسیریابی: " + backup + ").";
        }

        static string PowerShell { get { return NativeServerReach.System32(@"WindowsPowerShell\v1.0\powershell.exe"); } }

        // The facts gathered once for a run, and the backup folder shared by its repairs.
        internal sealed class Evidence
        {
            /// <summary>
            /// Keys are the blocked IP strings, compared ordinally, as Judge looks them up.
            /// </summary>
            internal Dictionary<string, ReachFacts> Facts = new Dictionary<string, ReachFacts>(StringComparer.Ordinal);
            internal string RoutesText;
            private string folder;
            /// <summary>
            /// create runs on the first call only; every later call returns the same path.
            /// </summary>
            internal string Folder(Func<string> create) { return folder ?? (folder = create()); }
        }

        // Routes, traces (the targets and the reference), firewall rules, own addresses, VPN and security
        // products, all within EvidenceBudgetMs; a source that fails or runs out of time is left empty.
        internal static Evidence Gather(IList<string> ips, IList<ReachProbe> probes, Action<string> log)
        {
            var watch = Stopwatch.StartNew();
            // Every command started later gets only what is left of the shared budget, and never
            // less than 1 ms. For example, with 500 ms left the next command gets 500 ms; once the
            // budget is spent it gets 1 ms.
            Func<int> left = () => Math.Max(1, MilelixServerReach.EvidenceBudgetMs - (int)watch.ElapsedMilliseconds);
            // Each command runs on its own long-running task. A timed-out run keeps its partial
            // output, and an exception is logged and yields null.
            Func<string, string, string, Task<string>> command = (name, file, args) => Task.Factory.StartNew(() =>
            {
                try
                {
                    var r = NativeServerReach.RunPartial(file, args, left());
                    log(name + ": exit=" + r.ExitCode + (r.TimedOut ? " (timed out, partial output kept)" : ""));
                    return r.Output;
                }
                catch (Exception ex) { log(name + ": " + ex.GetBaseException().Message); return null; }
            }, TaskCreationOptions.LongRunning);
            var tracert = NativeServerReach.System32("tracert.exe");
            var routes = command("route print", NativeServerReach.System32("route.exe"), "print -4");
            var reference = command("tracert " + MilelixServerReach.Reference, tracert, "-d -h 12 -w 800 " + MilelixServerReach.Reference);
            // One traceroute per traced address, all in parallel: -d skips name lookups, -h 12
            // caps the hops and -w 800 waits 800 ms per reply.
            var traces = ips.ToDictionary(ip => ip, ip => command("tracert " + ip, tracert, "-d -h 12 -w 800 " + ip));
            // Each enabled outbound block rule prints one line with its name, display name and
            // comma-joined remote addresses, separated by tabs.
            var firewall = command("firewall rules", PowerShell, "-NoProfile -NonInteractive -Command \"Get-NetFirewallRule -Enabled True -Direction Outbound -Action Block | " +
                "ForEach-Object { $f = $_ | Get-NetFirewallAddressFilter; $_.Name + [char]9 + $_.DisplayName + [char]9 + (@($f.RemoteAddress) -join ',') }\"");
            var security = Task.Factory.StartNew(() => NativeServerReach.SecurityProducts(log), TaskCreationOptions.LongRunning);
            var own = new List<KeyValuePair<string, bool>>();
            // Own addresses are read on this thread while the tasks run; a failure leaves the list
            // empty.
            try { own = NativeServerReach.OwnAddresses(); } catch (Exception ex) { log("Own addresses: " + ex.GetBaseException().Message); }
            var all = new Task[] { routes, reference, firewall, security }.Concat(traces.Values).ToArray();
            // The wait gets the remaining budget plus 2000 ms. Exceptions from the tasks are
            // swallowed, since unfinished or faulted tasks read as null through output.
            try { Task.WaitAll(all, left() + 2000); } catch (Exception) { }
            Func<Task<string>, string> output = t => t.Status == TaskStatus.RanToCompletion ? t.Result : null;

            var evidence = new Evidence { RoutesText = output(routes) };
            var table = MilelixServerReach.ParseRoutes(evidence.RoutesText);
            var defaultRoute = MilelixServerReach.DefaultRoute(table);
            // Lines that do not split into exactly three tab-separated fields are dropped.
            var rules = (output(firewall) ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Split('\t')).Where(c => c.Length == 3).ToList();
            var products = security.Status == TaskStatus.RanToCompletion ? security.Result : new List<string>();
            // The reference trace is parsed once and shared by the facts of every address.
            var referenceTrace = output(reference) == null ? null : MilelixServerReach.ParseTrace(MilelixServerReach.Reference, output(reference));
            foreach (var ip in ips)
            {
                bool hostValid; string hostError;
                var vpn = new List<string>();
                // A failed VPN lookup is logged and leaves this address's VPN list empty.
                try { vpn = NativeServerReach.VpnAdapters(ip, out hostValid, out hostError); if (hostError != null) log("VPN route of " + ip + ": " + hostError); }
                catch (Exception ex) { log("VPN adapters: " + ex.GetBaseException().Message); }
                var facts = new ReachFacts
                {
                    Ip = ip,
                    Probes = probes.Where(p => p.Ip == ip).ToList(),
                    WorkingEndpoints = probes.Count(p => p.Ok),
                    Trace = output(traces[ip]) == null ? null : MilelixServerReach.ParseTrace(ip, output(traces[ip])),
                    Reference = referenceTrace,
                    CoveringRoutes = MilelixServerReach.CoveringRoutes(table, ip),
                    DefaultGateways = MilelixServerReach.DefaultGateways(table),
                    DefaultRouteViaVpn = defaultRoute != null && own.Any(a => a.Value && a.Key == defaultRoute.Interface),
                    FirewallBlocks = rules.Where(c => MilelixServerReach.CoversAddress(c[2], ip)).Select(c => new ReachFacts.FirewallBlock { Id = c[0], Name = c[1] }).ToList(),
                    OwnAddresses = own.Select(a => a.Key).Distinct().ToList(),
                    SecurityProducts = products,
                    Vpn = vpn,
                };
                // Every traced address gets an entry even when all sources failed, so Judge's "no
                // facts" path is left for untraced addresses.
                evidence.Facts[ip] = facts;
            }
            log("Evidence gathered in " + watch.ElapsedMilliseconds + " ms");
            return evidence;
        }

        // The server options of every readable app config file (api-server is a web address, not a server).
        static void ReadOptions(Action<string> log, List<string> rendezvous, List<string> relays, out bool configRead)
        {
            // configRead stays false unless at least one file is decoded.
            configRead = false;
            try
            {
                byte[] key = null;
                foreach (var location in MilelixAppConfig.SystemLocations().Where(l => File.Exists(l.Path)))
                {
                    try
                    {
                        // The machine key is fetched on the first existing file. If fetching
                        // throws, that file is logged and the next file tries again.
                        key = key ?? MilelixAppConfig.MachineKey();
                        bool encrypted;
                        var text = MilelixAppConfig.Decode(File.ReadAllBytes(location.Path), key, out encrypted);
                        // A file counts as read once it is decoded, even if it holds no server
                        // option.
                        configRead = true;
                        foreach (var option in MilelixServers.ServerOptions.Where(o => o != "api-server"))
                        {
                            var value = MilelixAppConfig.GetOption(text, option);
                            if (string.IsNullOrWhiteSpace(value)) continue;
                            (option == "relay-server" ? relays : rendezvous).Add(value);
                            log("Config " + location.Path + ": " + option + "=" + value);
                        }
                    }
                    catch (Exception ex) { log("Config " + location.Path + ": " + ex.GetBaseException().Message); }
                }
            }
            catch (Exception ex) { log("Config files: " + ex.GetBaseException().Message); }
        }

        // The last lines of the app's newest log files, from its data folders and beside its config files.
        static List<string> AppLogLines(Action<string> log)
        {
            var folders = MilelixDataFiles.LogFolders(log);
            var lines = new List<string>();
            try
            {
                // Folders are de-duplicated without regard to case and searched recursively; the
                // newest files by last write time come first.
                var files = folders.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists)
                    .SelectMany(f => Directory.GetFiles(f, "*.log", SearchOption.AllDirectories))
                    .OrderByDescending(File.GetLastWriteTimeUtc).Take(LogFiles);
                foreach (var file in files)
                {
                    // The app keeps its log open for writing.
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var reader = new StreamReader(stream))
                    {
                        var all = new List<string>();
                        string line;
                        while ((line = reader.ReadLine()) != null) all.Add(line);
                        // Keeps the tail of the file: a file of 5000 lines skips 2000 and keeps
                        // 3000.
                        lines.AddRange(all.Skip(Math.Max(0, all.Count - LogTail)));
                    }
                }
            }
            catch (Exception ex) { log("App logs: " + ex.GetBaseException().Message); }
            log("App log lines read: " + lines.Count);
            return lines;
        }
    }
}
