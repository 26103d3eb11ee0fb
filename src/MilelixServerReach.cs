/*
 * Decides where a connection to a server address is blocked, using only data gathered elsewhere;
 * nothing here touches the network. Endpoints builds the list of host/port pairs to probe from app
 * settings, live server lists, built-in lists and log lines. ParseTrace and ParseRoutes turn
 * traceroute and route-table text into TraceResult and RouteEntry objects, and the route and
 * address helpers test IPv4 coverage on them. Decide walks a fixed chain of rules over a
 * ReachFacts and returns the first verdict that fits. The remaining methods format that verdict
 * for display and group probe results by address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PrilaVia {

    // تمام منطق تصمیم ـ جدایی واقعی بین «می‌توانیم سرور را باز کنیم»
    // با «می‌توانیم این رایانه را از جایی دیگر به شبکه بیاوریم» ـ خالص و بدون دسترسی به رایانه است،
    // تا خودکار آزمایش شود.
    internal static class MilelixServerReach {
        /// <summary>
        /// Shared options for the host-matching patterns, so key names and host names match in any
        /// letter case.
        /// </summary>
        const RegexOptions Opts = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;

        /// <summary>
        /// Reference is the IPv4 address whose path is compared against the failing one; Decide's
        /// texts name the same address.
        /// </summary>
        internal const string Reference = "203.0.113.14", HealthyStage = "دسترسی به سرورهای درسان‌دسک";
        /// <summary>
        /// Both timeouts are in milliseconds; MaxEndpoints caps how many endpoints Endpoints
        /// returns.
        /// </summary>
        internal const int TcpTimeoutMs = 4000, EvidenceBudgetMs = 25000, MaxEndpoints = 80;

        /// <summary>
        /// Retired is empty, so IsRetired returns false for every host and Endpoints skips nothing
        /// on that ground.
        /// </summary>
        internal static readonly string[] Retired = new string[0];

        /// <summary>
        /// Every built-in id server, id name and relay, legacy ones included, in one array.
        /// </summary>
        internal static readonly string[] BuiltIn = MilelixServers.IdServers.Concat(MilelixServers.IdNames)
            .Concat(MilelixServers.Relays).Concat(MilelixServers.LegacyIdServers).Concat(MilelixServers.LegacyRelays).ToArray();

        /// <summary>
        /// Captures the value of a rendezvous, connect_target, relay_server or server key as
        /// host:port with a 2–5 digit port, e.g. "relay_server=a.b:21117" yields "a.b:21117".
        /// </summary>
        static readonly Regex LogServer = new Regex(
            @"\b(?:rendezvous|connect_target|relay_server|server)=([A-Za-z0-9.\-]+:\d{2,5})\b", Opts);
        static readonly Regex OurHost = new Regex(
            @"\A(?:203\.0\.113\.\d{1,3}|[a-z0-9\-]+(?:\.[a-z0-9\-]+)*\.dorsandesk\.example)\z", Opts);
        /// <summary>
        /// The lookarounds stop a match inside a longer dotted run, so "1.2.3.4.5" gives no
        /// address.
        /// </summary>
        static readonly Regex Ipv4 = new Regex(@"(?<![\d.])(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})(?![\d.])", RegexOptions.CultureInvariant);
        /// <summary>
        /// A traceroute row: a one- or two-digit hop number, then the rest of the line with
        /// trailing space trimmed.
        /// </summary>
        static readonly Regex HopLine = new Regex(@"^\s*(\d{1,2})\s+(.*\S)\s*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// An active route row with five columns: destination, mask, gateway (any token, not only
        /// an address), interface address and metric.
        /// </summary>
        static readonly Regex ActiveRow = new Regex(
            @"^\s*(\d{1,3}(?:\.\d{1,3}){3})\s+(\d{1,3}(?:\.\d{1,3}){3})\s+(\S+)\s+(\d{1,3}(?:\.\d{1,3}){3})\s+(\d+)\s*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A persistent route row with four columns; its last token may be non-numeric.
        /// </summary>
        static readonly Regex PersistentRow = new Regex(
            @"^\s*(\d{1,3}(?:\.\d{1,3}){3})\s+(\d{1,3}(?:\.\d{1,3}){3})\s+(\S+)\s+(\S+)\s*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Null is treated as an empty name, and the comparison ignores case and surrounding
        /// spaces.
        /// </summary>
        internal static bool IsRetired(string host) { return Retired.Contains((host ?? "").Trim(), StringComparer.OrdinalIgnoreCase); }

        /// <summary>
        /// Builds the stage label for one address; MovedStage extends it.
        /// </summary>
        internal static string Stage(string ip) { return "دسترسی به سرور " + ip; }

        // ---------- چشم‌انداز شبکهٔ همین رایانه ----------

        internal static List<ReachEndpoint> Endpoints(IEnumerable<string> rendezvousOptions, IEnumerable<string> relayOptions, IEnumerable<string> logLines) {
            // Same as the full overload with no live server lists.
            return Endpoints(rendezvousOptions, relayOptions, logLines, null);
        }

        /// <summary>
        /// Builds the probe list with a fixed precedence: app settings, then live server lists,
        /// then built-in lists, then log lines, then the NAT-test ports. Duplicates are dropped by
        /// host and port, so an endpoint keeps the Source of the first place it appeared; MovedAway
        /// relies on that.
        /// </summary>
        internal static List<ReachEndpoint> Endpoints(IEnumerable<string> rendezvousOptions, IEnumerable<string> relayOptions,
                IEnumerable<string> logLines, LiveServers live) {
            var endpoints = new List<ReachEndpoint>();
            var aux = new List<ReachEndpoint>();
            // Splits one option value on commas, semicolons and whitespace and adds each usable
            // item. defaultPort both fills a missing port and marks the role: 21116 for id
            // servers, 21117 for relays.
            Action<string, int, string> add = (text, defaultPort, source) => {
                foreach (var raw in (text ?? "").Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                    var item = raw.Trim().TrimEnd('/');
                    if (item.Contains("://")) item = item.Substring(item.IndexOf("://", StringComparison.Ordinal) + 3).TrimEnd('/');
                    string host; int port;
                    // Items TryParseServer cannot read are skipped silently.
                    if (!MilelixWrongCard.TryParseServer(item, out host, out port) || IsRetired(host)) continue;
                    if (item.IndexOf(':') < 0) port = defaultPort;
                    // Once the cap is reached every later item is dropped, so earlier sources take
                    // the places first.
                    if (endpoints.Count >= MaxEndpoints || endpoints.Any(e => string.Equals(e.Host, host, StringComparison.OrdinalIgnoreCase) && e.Port == port)) continue;
                    // IdServer is set only for id-role items whose port ends in 6, e.g. 21116 or
                    // 21126; a custom 21120 in the id role is not flagged.
                    endpoints.Add(new ReachEndpoint { Host = host.ToLowerInvariant(), Port = port, Source = source, IdServer = defaultPort == 21116 && (port % 10) == 6 });

                    // سرور id در پورت ۲۱۱۱۶، همان نقش را در پورت ۲۱۱۱۵ هم دارد؛
                    // این پورت هم جداگانه (آزمون NAT) آزموده می‌شود.
                    IPAddress addr;
                    if (defaultPort == 21116 && port > 1 && IPAddress.TryParse(host, out addr) &&
                            !aux.Any(e => e.Host == host.ToLowerInvariant() && e.Port == port - 1))
                        aux.Add(new ReachEndpoint { Host = host.ToLowerInvariant(), Port = port - 1, Source = source, AuxOf = port });
                }
            };
            // Null option lists are treated as empty.
            foreach (var s in rendezvousOptions ?? new string[0]) add(s, 21116, "app");
            foreach (var s in relayOptions ?? new string[0]) add(s, 21117, "app");

            // Live lists come after app settings but before built-in ones, so a live entry
            // repeating a built-in server keeps the Source "server".
            if (live != null) {
                foreach (var s in live.Rendezvous) add(s, 21116, "server");
                foreach (var s in live.Relays) add(s, 21117, "server");
            }

            // فهرست داخل برنامه
            foreach (var s in MilelixServers.IdServers.Concat(MilelixServers.IdNames).Concat(MilelixServers.LegacyIdServers)) add(s, 21116, "built-in");
            foreach (var s in MilelixServers.Relays.Concat(MilelixServers.LegacyRelays)) add(s, 21117, "built-in");

            // Log lines are read last and stop as soon as the cap is reached.
            foreach (var line in logLines ?? new string[0]) {
                if (endpoints.Count >= MaxEndpoints) break;
                foreach (Match m in LogServer.Matches(line ?? "")) {
                    // The host is everything before the last colon of the captured host:port.
                    var host = m.Groups[1].Value.Substring(0, m.Groups[1].Value.LastIndexOf(':'));
                    if (!OurHost.IsMatch(host)) continue;
                    // The port is always present in log values, so the default only decides the
                    // role: relay_server entries are relays and every other key is an id entry.
                    add(m.Groups[1].Value, m.Value.StartsWith("relay_server=", StringComparison.OrdinalIgnoreCase) ? 21117 : 21116, "log");
                }
            }
            // NAT-test ports are appended last, only while room remains and only if that host and
            // port is not already listed.
            foreach (var a in aux) { if (endpoints.Count >= MaxEndpoints) break; if (!endpoints.Any(e => e.Host == a.Host && e.Port == a.Port)) endpoints.Add(a); }
            return endpoints;
        }

        // ---------- تحلیل خالص خروجی ابزارها ----------

        internal static TraceResult ParseTrace(string target, string output) {
            // Hops are collected in output order; Raw keeps the whole text, or empty for null.
            var r = new TraceResult { Target = target, Raw = output ?? "" };
            foreach (var line in (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                var m = HopLine.Match(line);
                if (!m.Success) continue;
                // The pattern limits the number to two digits, and the range check keeps only hops
                // 1 to 64.
                var hop = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (hop < 1 || hop > 64) continue;
                var rest = m.Groups[2].Value;
                var hopInfo = new TraceHop { Hop = hop };
                // When a row holds several addresses the last one is taken as the responding
                // device.
                var addresses = Ipv4.Matches(rest);
                var last = addresses.Cast<Match>().LastOrDefault();
                if (last != null) {
                    hopInfo.Address = last.Value;
                    // With the address removed, a row that says unreachable or "reports:", or has
                    // no digits left (no timings), is an unreachable hop; any remaining digit
                    // counts as an answer. Replace removes every copy of that address text.
                    var tail = rest.Replace(last.Value, " ");
                    // A row with no address is a local failure when it has no asterisk or names
                    // general failure, transmit error or 1231; a row of asterisks alone is a plain
                    // timeout and sets no flag.
                    if (Regex.IsMatch(tail, @"unreachable|reports:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) || !Regex.IsMatch(tail, @"\d"))
                        hopInfo.Unreachable = true;
                    else hopInfo.Answered = true;
                } else if (rest.IndexOf('*') < 0 || Regex.IsMatch(rest, @"\b1231\b|general failure|transmit error", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    hopInfo.LocalFailure = true;
                // A repeated hop number keeps only its first row.
                if (!r.Hops.Any(h => h.Hop == hop)) r.Hops.Add(hopInfo);
            }
            return r;
        }

        /// <summary>
        /// Rows matching neither pattern, such as headers and separators, are skipped; null output
        /// gives an empty list.
        /// </summary>
        internal static List<RouteEntry> ParseRoutes(string output) {
            var list = new List<RouteEntry>();
            foreach (var line in (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                var m = ActiveRow.Match(line);
                // The metric is read as a long and clamped to int.MaxValue.
                if (m.Success) list.Add(new RouteEntry { Destination = m.Groups[1].Value, Mask = m.Groups[2].Value, Gateway = m.Groups[3].Value, Interface = m.Groups[4].Value, Metric = (int)Math.Min(int.MaxValue, long.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture)) });
                else {
                    // Tried only after the active pattern fails; a five-column row never matches
                    // here, since this pattern needs exactly four tokens.
                    m = PersistentRow.Match(line);
                    if (!m.Success) continue;
                    // A non-numeric metric leaves 0, since TryParse fails.
                    int metric; int.TryParse(m.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out metric);
                    list.Add(new RouteEntry { Destination = m.Groups[1].Value, Mask = m.Groups[2].Value, Gateway = m.Groups[3].Value, Metric = metric, Persistent = true });
                }
            }
            return list;
        }

        internal static uint ToUInt(string address) {
            IPAddress ip;
            if (!IPAddress.TryParse(address ?? "", out ip) || ip.AddressFamily != AddressFamily.InterNetwork) throw new FormatException(address);
            var b = ip.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        internal static bool Covers(RouteEntry route, string ip) {
            try {
                var mask = ToUInt(route.Mask);
                return (ToUInt(ip) & mask) == (ToUInt(route.Destination) & mask);
            } catch (FormatException) { return false; }
        }

        internal static List<RouteEntry> CoveringRoutes(IEnumerable<RouteEntry> routes, string ip) {
            return (routes ?? new RouteEntry[0]).Where(r => r.Mask != "0.0.0.0" && Covers(r, ip)).ToList();
        }

        // مسیرهای ویژه‌ای که با بازه‌های سرورهای درسان هم‌پوشانی دارند
        internal static List<RouteEntry> RangeRoutes(IEnumerable<RouteEntry> routes) {
            // The data-centre ranges plus one extra /32 are turned into network/mask pairs.
            var ranges = MilelixServers.DataCenterRanges.Concat(new[] { "203.0.113.219/32" })
                .Select(c => { var i = c.IndexOf('/'); var bits = int.Parse(c.Substring(i + 1), CultureInfo.InvariantCulture);
                    // A zero prefix is special-cased because a C# int shift uses only the low five
                    // bits, so -1 << 32 would stay -1 instead of 0. For /24, -1 << 8 gives
                    // 0xFFFFFF00.
                    return new { Net = ToUInt(c.Substring(0, i)), Mask = bits == 0 ? 0u : (uint)(-1 << (32 - bits)) }; }).ToList();
            return (routes ?? new RouteEntry[0]).Where(r => {
                if (r.Mask == "0.0.0.0") return false;
                try {
                    var mask = ToUInt(r.Mask); var dest = ToUInt(r.Destination) & mask;
                    return ranges.Any(x => (x.Net & mask) == dest || (dest & x.Mask) == (x.Net & x.Mask));
                } catch (FormatException) { return false; }
            }).ToList();
        }

        internal static List<string> DefaultGateways(IEnumerable<RouteEntry> routes) {
            // Only active default routes with a next-hop address count, ordered by metric with
            // each gateway listed once.
            return (routes ?? new RouteEntry[0]).Where(r => !r.Persistent && r.Destination == "0.0.0.0" && r.Mask == "0.0.0.0" && !r.OnLink)
                .OrderBy(r => r.Metric).Select(r => r.Gateway).Distinct().ToList();
        }

        internal static RouteEntry DefaultRoute(IEnumerable<RouteEntry> routes) {
            // Unlike DefaultGateways, on-link defaults are included; the lowest metric wins and
            // null means none.
            return (routes ?? new RouteEntry[0]).Where(r => !r.Persistent && r.Destination == "0.0.0.0" && r.Mask == "0.0.0.0")
                .OrderBy(r => r.Metric).FirstOrDefault();
        }

        // آیا نشانی در فهرست Get-NetFirewallRule::RemoteAddress قرار دارد؟
        internal static bool CoversAddress(string remoteAddresses, string ip) {
            // An unreadable address matches nothing.
            uint address;
            try { address = ToUInt(ip); } catch (FormatException) { return false; }
            foreach (var raw in (remoteAddresses ?? "").Split(',')) {
                var item = raw.Trim();
                // Empty items and the "*" wildcard are skipped and never count as a match.
                if (item.Length == 0 || item == "*") continue;
                try {
                    var dash = item.IndexOf('-'); var slash = item.IndexOf('/');
                    // Three forms are accepted: an inclusive range "a-b", a network "net/prefix"
                    // or "net/mask", and a single address. An entry that fails to parse is ignored
                    // and the scan goes on.
                    if (dash > 0) {
                        var from = ToUInt(item.Substring(0, dash).Trim()); var to = ToUInt(item.Substring(dash + 1).Trim());
                        if (address >= from && address <= to) return true;
                    } else if (slash > 0) {
                        var net = ToUInt(item.Substring(0, slash).Trim());
                        var tail = item.Substring(slash + 1).Trim(); uint mask; int bits;
                        if (int.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out bits) && bits >= 0 && bits <= 32)
                            mask = bits == 0 ? 0u : (uint)(-1 << (32 - bits));
                        else mask = ToUInt(tail);
                        if ((address & mask) == (net & mask)) return true;
                    } else if (ToUInt(item) == address) return true;
                } catch (FormatException) { }
            }
            return false;
        }

        /// <summary>
        /// Unreadable input is not private.
        /// </summary>
        internal static bool PrivateAddress(string address) {
            uint v; try { v = ToUInt(address); } catch (FormatException) { return false; }
            // Tests the leading bits for 10/8, 172.16/12 (v >> 20 == 0xAC1), 192.168/16, 100.64/10
            // (v >> 22 == 0x191), 169.254/16 and 127/8.
            return (v >> 24) == 10 || (v >> 20) == 0xAC1 || (v >> 16) == 0xC0A8 || (v >> 22) == 0x191 || (v >> 16) == 0xA9FE || (v >> 24) == 127;
        }

        // ---------- قاضی مسیر (فقط داده‌های ثبت‌شده) ----------
        internal static ReachVerdict Decide(ReachFacts f) {
            // Checks rules in a fixed order and returns at the first that fits, so the earlier,
            // more direct evidence wins: firewall rules, special routes, a default route through a
            // VPN, then traceroute evidence, then probe error codes, then a fallback. Each verdict
            // sets Place, Where and Steps.
            var v = new ReachVerdict();
            var ip = f.Ip;
            // Names of installed security products, appended to several findings; empty when there
            // are none.
            var sec = f.SecurityProducts.Count == 0 ? "" : " نرم‌افزار امنیتی نصب‌شده: " + string.Join("، ", f.SecurityProducts.ToArray()) + ".";
            // Step texts reused by several branches; where VPN adapters were found, the VPN text
            // is put first.
            var vpnText = "VPN یا فیلترشکن را خاموش کنید، یا نشانی‌های سرورهای درسان (203.0.113.151، 203.0.113.207، 203.0.113.142، 203.0.113.14، 203.0.113.102، 203.0.113.38، 203.0.113.219، 203.0.113.27، 203.0.113.28، 203.0.113.29، 203.0.113.30، 203.0.113.107 و 203.0.113.109) را در آن «بدون VPN» (Split tunnel / Bypass) کنید و دوباره وصل شوید.";
            var securityText = "در آنتی‌ویروس یا فایروال" + (f.SecurityProducts.Count == 0 ? "" : " «" + f.SecurityProducts[0] + "»") +
                " برنامهٔ درسان‌دسک و نشانی‌های 203.0.113.151، 203.0.113.207، 203.0.113.142، 203.0.113.14، 203.0.113.102، 203.0.113.38، 203.0.113.219، 203.0.113.27، 203.0.113.28، 203.0.113.29، 203.0.113.30، 203.0.113.107 و 203.0.113.109 را مجاز کنید (یا محافظت شبکهٔ آن را یک بار موقتاً خاموش کنید) و دوباره بررسی را اجرا کنید.";
            var homeText = "مودم یا روتر را یک بار خاموش و روشن کنید. در شبکهٔ اداری از مدیر شبکه بخواهید " + MilelixServers.OpenRule + " را باز کند. برای آزمایش، یک بار با اینترنت گوشی (هات‌اسپات) وصل شوید و دوباره بررسی کنید.";
            var outsideText = "مسدودی بیرون از این رایانه و مودم است (سمت سرویس‌دهندهٔ اینترنت). با اینترنت دیگری (مثلاً اینترنت گوشی) امتحان کنید و این گزارش را برای پشتیبانی درسان بفرستید.";

            // A Windows firewall rule that blocks the address outranks every other piece of
            // evidence.
            if (f.FirewallBlocks.Count > 0) {
                v.Place = BlockPlace.ThisPc;
                v.Where = "مسدودی روی همین رایانه است: قانون فایروال ویندوز «" + string.Join("»، «", f.FirewallBlocks.Select(r => r.Name).ToArray()) + "» اتصال به " + ip + " را می‌بندد.";
                v.Steps = "ابزار یکپارچه این قانون را خودکار غیرفعال می‌کند (دکمهٔ «اجرا»)؛ اگر سیاست سازمانی است، از مدیر شبکه بخواهید آن را بردارد.";
                return v;
            }
            if (f.CoveringRoutes.Count > 0) {
                var blockingRoute = f.CoveringRoutes.OrderByDescending(x => x.Mask).First();
                v.Place = BlockPlace.ThisPc;
                v.Where = "مسدودی روی همین رایانه است: در جدول مسیریابی ویندوز یک مسیر ویژه (" + blockingRoute.Text + ") نشانی " + ip + " را به جای اینترنت معمولی به " + (blockingRoute.OnLink ? "کارت شبکهٔ " + blockingRoute.Interface : "دروازهٔ " + blockingRoute.Gateway) + " می‌فرستد." + sec;
                v.Steps = (f.Vpn.Count > 0 ? vpnText + " " : "") + "اگر این مسیر را کسی دستی اضافه کرده، با «route delete " + blockingRoute.Destination + "» در خط فرمان مدیر حذفش کنید (ابزار یکپارچه مسیر دائمیِ خراب را پس از پشتیبان‌گیری خودکار حذف می‌کند).";
                return v;
            }
            // Needs both a default route through a VPN and at least one named VPN adapter.
            if (f.DefaultRouteViaVpn && f.Vpn.Count > 0) {
                v.Place = BlockPlace.ThisPc;
                v.Where = "اینترنت این رایانه از VPN یا کارت مجازی «" + f.Vpn[0] + "» می‌گذرد و " + ip + " از راه آن در دسترس نیست، در حالی که سرورهای دیگر درسان وصل می‌شوند.";
                v.Steps = vpnText;
                return v;
            }

            // The first hop that reported the destination unreachable places the block by who sent
            // that report.
            var blockingStep = f.Trace == null ? null : f.Trace.FirstUnreachable;
            if (blockingStep != null) {
                var addr = blockingStep.Address;
                // The report comes from one of this computer's own addresses, so packets never
                // leave it.
                if (f.OwnAddresses.Contains(addr)) {
                    v.Place = BlockPlace.ThisPc;
                    v.Where = "مسدودی روی همین رایانه است: خود ویندوز (نشانی " + addr + ") پاسخ «مقصد در دسترس نیست» می‌دهد؛ بسته‌ها اصلاً از این رایانه بیرون نمی‌روند (مسیر، کارت شبکه، VPN یا نرم‌افزار امنیتی)." + sec;
                    v.Steps = (f.Vpn.Count > 0 ? vpnText + " " : "") + securityText;
                } else if (f.DefaultGateways.Contains(addr) || PrivateAddress(addr)) {
                    v.Place = BlockPlace.LocalRouter;
                    v.Where = "مسدودی در مودم/روتر یا شبکهٔ محل است: دستگاه " + addr + " (گام " + blockingStep.Hop.ToString(CultureInfo.InvariantCulture) + "، داخل شبکهٔ محلی) برای " + ip + " پاسخ «مقصد در دسترس نیست» برمی‌گرداند، در حالی که 203.0.113.14 از همین مسیر وصل می‌شود.";
                    v.Steps = homeText;
                } else {
                    v.Place = BlockPlace.Beyond;
                    v.Where = "مسدودی بیرون از شبکهٔ محل است: دستگاه " + addr + " (گام " + blockingStep.Hop.ToString(CultureInfo.InvariantCulture) + "، در شبکهٔ سرویس‌دهندهٔ اینترنت) برای " + ip + " پاسخ «مقصد در دسترس نیست» می‌دهد.";
                    v.Steps = outsideText;
                }
                return v;
            }
            // Reached only when no hop reported unreachable.
            if (f.Trace != null && f.Trace.LocalFailure) {
                v.Place = BlockPlace.ThisPc;
                v.Where = "مسدودی روی همین رایانه است: ویندوز فرستادن بسته به " + ip + " را رد می‌کند (General failure / خطای ارسال)؛ معمولاً کار نرم‌افزار امنیتی یا VPN است." + sec;
                v.Steps = (f.Vpn.Count > 0 ? vpnText + " " : "") + securityText;
                return v;
            }
            // Every probe was refused, which points at the server itself unless the trace shows a
            // block on the way.
            if (f.Probes.Count > 0 && f.Probes.All(p => p.Error == 10061)) {
                if (f.Trace == null || f.Trace.Reached || f.Trace.FirstUnreachable == null) {
                    v.Place = BlockPlace.Server;
                    v.Where = "سرور " + ip + " اتصال را خودش رد کرد (Connection refused)" + (f.Trace != null && f.Trace.Reached ? " و ردیابی مسیر هم به خود سرور رسید" : "") + "؛ یعنی سرویس روی آن سرور خاموش است یا آن سرور در حال جمع شدن است. مشکل از این رایانه، مودم یا فایروال نیست.";
                    v.Steps = "روی این رایانه کاری لازم نیست؛ برنامه خودش از سرورهای دیگر درسان استفاده می‌کند. اگر برنامه وصل نمی‌شود، این گزارش را برای پشتیبانی درسان بفرستید.";
                    return v;
                }
            }
            // The path reached the server yet TCP failed, so the place cannot be fixed and both
            // local and security steps are given.
            if (f.Trace != null && f.Trace.Reached) {
                v.Place = BlockPlace.Unknown;
                v.Where = "مسیر شبکه تا خود " + ip + " باز است (ردیابی مسیر به سرور رسید)، ولی اتصال TCP بسته می‌شود؛ یعنی فایروال یا نرم‌افزار امنیتی (روی این رایانه یا در مودم/شبکهٔ محل) پورت‌های درسان را برای این نشانی می‌بندد." + sec;
                v.Steps = (f.Vpn.Count > 0 ? vpnText + " " : "") + securityText + " " + homeText;
                return v;
            }
            // The reference counts as reachable when its first hop answered.
            var referenceReached = f.Reference != null && f.Reference.Hops.Any(h => h.Hop == 1 && h.Answered);
            var last = f.Trace == null ? null : f.Trace.LastAnswered;
            // Hops exist but none answered for this address while the reference's first hop did,
            // so packets are taken to die before the router.
            if (f.Trace != null && f.Trace.Hops.Count > 0 && last == null && referenceReached) {
                v.Place = BlockPlace.ThisPc;
                v.Where = "به احتمال زیاد مسدودی روی همین رایانه است: برای 203.0.113.14 مودم (گام ۱) پاسخ می‌دهد، ولی برای " + ip + " هیچ گامی پاسخ نمی‌دهد؛ یعنی بسته‌ها پیش از رسیدن به مودم حذف می‌شوند." + sec;
                v.Steps = (f.Vpn.Count > 0 ? vpnText + " " : "") + securityText + " اگر نرم‌افزار امنیتی ندارید: " + homeText;
                return v;
            }
            // The reference path answered at a hop beyond this path's last answer, so the break
            // lies after that last device; private or gateway addresses mean the local network.
            if (last != null && f.Reference != null && f.Reference.Hops.Any(h => h.Answered && h.Hop > last.Hop)) {
                var local = PrivateAddress(last.Address) || f.DefaultGateways.Contains(last.Address);
                v.Place = local ? BlockPlace.LocalRouter : BlockPlace.Beyond;
                v.Where = (local ? "مسدودی در مودم/روتر یا شبکهٔ محل است" : "مسدودی بیرون از شبکهٔ محل است (سرویس‌دهندهٔ اینترنت)") + ": مسیر " + ip + " پس از گام " + last.Hop.ToString(CultureInfo.InvariantCulture) + " (" + last.Address + ") قطع می‌شود، در حالی که مسیر 203.0.113.14 از آن عبور می‌کند.";
                v.Steps = local ? homeText : outsideText;
                return v;
            }
            // A network error of 10065 or 10051 returned in under 300 ms is read as refused
            // without any packet sent; a slower one falls through.
            var early = f.Probes.FirstOrDefault(p => p.Error == 10065 || p.Error == 10051);
            if (early != null && early.Ms < 300) {
                v.Place = BlockPlace.ThisPc;
                v.Where = "به احتمال زیاد مسدودی روی همین رایانه است: ویندوز اتصال به " + ip + " را بی‌درنگ (" + early.Ms.ToString(CultureInfo.InvariantCulture) + " میلی‌ثانیه) با خطای " + early.Error.ToString(CultureInfo.InvariantCulture) + " رد می‌کند و بسته‌ای به شبکه نمی‌رود." + sec;
                v.Steps = (f.Vpn.Count > 0 ? vpnText + " " : "") + securityText;
                return v;
            }
            // Some, but not all, probes were refused; the all-refused case was settled above.
            if (f.Probes.Any(p => p.Error == 10061)) {
                v.Place = BlockPlace.Beyond;
                v.Where = "اتصال به " + ip + " صریحاً رد شد (Connection refused)؛ در میان راه یا سمت سرور این پورت بسته است.";
                v.Steps = outsideText;
                return v;
            }
            // Fallback when nothing else fits; security steps are added only if products were
            // found.
            v.Place = BlockPlace.Unknown;
            v.Where = "محل دقیق مسدودی از روی این رایانه مشخص نشد (ابزار ردیابی مسیر پاسخ روشنی نداد)." + sec;
            v.Steps = (f.Vpn.Count > 0 ? vpnText + " " : "") + (f.SecurityProducts.Count > 0 ? securityText + " " : "") + homeText;
            return v;
        }

        // ---------- نما (صرفاً برای نمایش) ----------

        internal static string ProbeText(IEnumerable<ReachProbe> probes) {
            // One part per probe, joined in probe order: port, a NAT-test tag for companion ports,
            // then connected, name not found, or error code, name and elapsed time.
            return string.Join("؛ ", probes.Select(p => p.Endpoint.Port.ToString(CultureInfo.InvariantCulture) + (p.Endpoint.AuxOf > 0 ? " (آزمون NAT)" : "") + ": " +
                (p.Ok ? "وصل" : p.DnsFailed ? "نام پیدا نشد" : "خطای " + p.Error.ToString(CultureInfo.InvariantCulture) + " (" + p.ErrorName + ") پس از " + p.Ms.ToString(CultureInfo.InvariantCulture) + " میلی‌ثانیه")).ToArray());
        }

        internal static string Finding(ReachFacts f, ReachVerdict v) {
            // Adds the count of working endpoints and the verdict's Where to the probe summary.
            return "اتصال TCP این رایانه به " + f.Ip + " برقرار نمی‌شود (" + ProbeText(f.Probes) + ")، در حالی که " +
                f.WorkingEndpoints.ToString(CultureInfo.InvariantCulture) + " مقصد دیگر درسان وصل شد. " + v.Where;
        }

        // نشانی‌هایی که همهٔ آزمایش‌هایشان ناکام شده، فقط وقتی مقصد سالمی هم هست
        // (تا بتوان گفت اشکال از همین نشانی است نه از کل اتصال).
        internal static List<string> FailingAddresses(IList<ReachProbe> probes) {
            // Without a single successful probe there is no healthy baseline, so no address is
            // singled out.
            if (probes == null || !probes.Any(p => p.Ok)) return new List<string>();
            // Probes without an address or with failed name lookup are ignored; an address is
            // returned only if every one of its probes failed, sorted ordinally.
            return probes.Where(p => p.Ip != null && !p.DnsFailed).GroupBy(p => p.Ip)
                .Where(g => g.All(p => !p.Ok)).Select(g => g.Key).OrderBy(ip => ip, StringComparer.Ordinal).ToList();
        }

        // نشانی فقط در لاگ‌های قدیمی درسان مانده و دیگر در تنظیمات برنامه نیست:
        // سرورش جابه‌جا شده است.
        internal static bool MovedAway(IEnumerable<ReachProbe> probesOfAddress, bool configRead) {
            // Requires that settings were read, at least one probe exists, and every probe's
            // endpoint came from the log source. Since Endpoints keeps the first source, "log"
            // means the address appeared in no setting, live or built-in list.
            var list = (probesOfAddress ?? new ReachProbe[0]).ToList();
            return configRead && list.Count > 0 && list.All(p => p.Endpoint != null && p.Endpoint.Source == "log");
        }

        internal static List<string> MovedAddresses(IList<ReachProbe> probes, IEnumerable<string> addresses, bool configRead) {
            // Keeps, in the given order, the addresses whose probes pass MovedAway.
            return (addresses ?? new string[0]).Where(ip => MovedAway((probes ?? new ReachProbe[0]).Where(p => p.Ip == ip), configRead)).ToList();
        }
        internal static string MovedStage(string ip) { return Stage(ip) + " (منتقل شد)"; }
        internal static string MovedFinding(string ip) {
            return ip + " فقط در لاگ‌های قبلی درسان‌دسک آمده و دیگر در تنظیمات برنامه نیست (نشانی به سرور دیگری منتقل شده است)؛ وصل نشدن این رایانه به آن اشکالی ایجاد نمی‌کند.";
        }

        // آزمایش‌های ناکام نشانی‌هایی که دست‌کم یک پورت دیگرشان وصل شده است.
        internal static List<ReachProbe> PortOnlyFailures(IList<ReachProbe> probes) {
            if (probes == null) return new List<ReachProbe>();
            return probes.Where(p => p.Ip != null && !p.Ok && !p.DnsFailed)
                .GroupBy(p => p.Ip)
                .Where(g => probes.Any(o => o.Ip == g.Key && o.Ok))
                .SelectMany(g => g)
                .ToList();
        }

        // کارت‌های شبکهٔ مجازی: نام‌های رایج خود ویندوز و Hyper-V جدا می‌شوند
        internal static bool VpnName(string text) {
            // Matching is done on the lower-cased name; null counts as empty.
            var lower = (text ?? "").ToLowerInvariant();
            // Exclusions are checked first, so "Hyper-V Virtual Ethernet Adapter #2" is rejected
            // even though later words might match.
            if (Regex.IsMatch(lower, @"teredo|isatap|6to4|loopback|pseudo|kernel debug|bluetooth|wi-?fi direct|hyper-v virtual ethernet adapter #?\d*$")) return false;
            // Any listed term marks a VPN or tunnel adapter, e.g. "WireGuard Tunnel" or
            // "TAP-Windows Adapter V9"; "tun" counts only as a whole word, optionally followed by
            // digits.
            return Regex.IsMatch(lower, @"vpn|\btap[\s-]|tap-windows|wintun|wireguard|openvpn|fortinet|forticlient|anyconnect|cisco|pangp|globalprotect|sophos|check ?point|zerotier|tailscale|hamachi|nordlynx|proton|express|softether|v2ray|xray|clash|hiddify|outline|psiphon|kerio|l2tp|pptp|sstp|ikev2|\btun\d*\b|warp|cloudflare|radmin|nekoray|sing-?box");
        }
    }
}
