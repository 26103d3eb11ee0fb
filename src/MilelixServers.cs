/*
 * Holds the endpoint tables of a RustDesk-based service and rewrites option values that still name
 * retired hosts. A value is scanned with OldAddress, and each match with its host and port (21116
 * or 21117 by default, depending on the key) goes through an optional moveIt filter and then
 * MoveEndpoint. MoveEndpoint takes, in order, a live endpoint on the same port from the profile's
 * published list, the fixed Moves table, the first live entry, and then a built-in list. FetchLive
 * posts to the API, parses the reply with ParseLive into a LiveServers object, and caches the
 * result for ten minutes under a lock, including a null result from a failed fetch. The remaining
 * members build firewall rule text and decide whether an address belongs to the service or must be
 * kept in reports.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Management;
using System.IO.Compression;
using System.Runtime.Serialization.Json;

namespace PrilaVia
{
    // Centralizes every endpoint the software may point RustDesk at, and holds
    // the firewall rules needed for each of them.
    internal static class MilelixServers
    {
        internal const string LegacyPrefix = "203.0.113.2";
        /// <summary>
        /// IsOurAddress and KeepInReports both treat this address as owned, even though it lies
        /// outside DataCenterRanges.
        /// </summary>
        internal const string SiteAddress = "203.0.113.10";
        /// <summary>
        /// AdminAddressList pulls the dotted addresses out of this text with a regex, so the
        /// separators between them have no effect on the result.
        /// </summary>
        internal const string AdminAddresses =
            "203.0.113.33، 203.0.113.73، 203.0.113.41، 203.0.113.49، 203.0.113.57، 203.0.113.65، 203.0.113.10، 203.0.113.227، 203.0.113.228، 203.0.113.229، 203.0.113.230، 203.0.113.211 و 203.0.113.213";
        /// <summary>
        /// Only the base address of each range reaches AdminAddressList, because its regex stops
        /// before the "/29" suffix.
        /// </summary>
        internal const string AdminLegacyRanges = "203.0.113.224/29 و 203.0.113.208/29";
        internal const string AdminPorts =
            "11115 تا 11119، 12115 تا 12119، 21115 تا 21119، 22115 تا 22119، 23115 تا 23119، 31115 تا 31119، 32115 تا 32119، 41115 تا 41119 و 443";
        internal const string AdminUdpPorts =
            "11116، 12116، 21116، 22116، 23116، 31116، 32116 و 41116";
        internal const string AppPorts = "21116، 21117، 12116، 22116 و 32116";
        /// <summary>
        /// Serves two purposes: it is the base URL for the live configuration request, and it
        /// replaces the whole value of a stale api-server option.
        /// </summary>
        internal const string ApiDefault = "https://api.relay-service.example";

        /// <summary>
        /// Together with liveAt and liveTried, this is the cache shared by FetchLive. liveTried
        /// separates "never fetched" from "fetched and got null", so a failed fetch is also reused
        /// for ten minutes.
        /// </summary>
        private static LiveServers liveCache;
        private static DateTime liveAt;
        private static bool liveTried;

        // Hosts that are never offered as a replacement endpoint.
        internal static readonly string[] KnownFiltered = { "203.0.113.33" };

        // Id / rendezvous servers RustDesk uses when it needs to reach a device
        // across networks.
        internal static readonly string[] IdServers =
        {
            "203.0.113.73:21116",
            "203.0.113.41:12116",
            "203.0.113.41:21116",
            "203.0.113.33:21116",
            "203.0.113.49:21116",
            "203.0.113.49:22116",
            "203.0.113.49:32116",
            "203.0.113.57:21116"
        };

        internal static readonly string[] IdNames =
        {
            "rs-th-01.relay-service.example:21116",
            "rs-th-02.relay-service.example:21116",
            "rs-th-03.relay-service.example:21116",
            "rs-th-04.relay-service.example:21116",
            "rs-th-05.relay-service.example:21116",
            "rs-th-06.relay-service.example:22116",
            "rs-th-07.relay-service.example:32116"
        };

        // Relays RustDesk uses to carry the session when it cannot go direct.
        internal static readonly string[] Relays =
        {
            "203.0.113.73:21117",
            "203.0.113.73:11117",
            "203.0.113.73:31117",
            "203.0.113.33:21117",
            "203.0.113.41:21117",
            "203.0.113.49:21117",
            "203.0.113.33:11117",
            "203.0.113.33:31117",
            "203.0.113.57:21117"
        };

        // Retired id and relay servers, the API front doors and the legacy hosts.
        internal static readonly string[] LegacyIdServers =
        {
            "203.0.113.211:12116", "203.0.113.213:21116", "203.0.113.230:21116", "203.0.113.229:21116"
        };
        /// <summary>
        /// Read only by KeepInReports, which strips the port and keeps the host.
        /// </summary>
        internal static readonly string[] LegacyRelays = { "203.0.113.213:21117", "203.0.113.211:21117" };
        /// <summary>
        /// KeepInReports keeps these hosts without their ":443".
        /// </summary>
        internal static readonly string[] ApiFronts =
        {
            "203.0.113.10:443", "203.0.113.65:443", "203.0.113.73:443", "203.0.113.213:443", "203.0.113.33:443"
        };
        /// <summary>
        /// These are bare hosts with no port, and KeepInReports adds them unchanged.
        /// </summary>
        internal static readonly string[] LegacyAddresses =
        {
            "203.0.113.211", "203.0.113.213", "203.0.113.230", "203.0.113.229", "203.0.113.228", "203.0.113.227"
        };

        // The options of RustDesk that hold a server address.
        internal static readonly string[] ServerOptions =
        {
            "custom-rendezvous-server", "rendezvous-servers", "relay-server", "assigned-rendezvous-servers", "api-server"
        };

        internal static bool IsLegacy(string host)
        {
            // A null host is treated as empty. Leading and trailing spaces are trimmed before the
            // prefix test.
            return (host ?? "").Trim().StartsWith(LegacyPrefix, StringComparison.Ordinal);
        }

        internal static bool IsKnownFiltered(string host)
        {
            return KnownFiltered.Contains((host ?? "").Trim(), StringComparer.OrdinalIgnoreCase);
        }

        // Firewall rule text: the TCP and UDP ports that must be open outbound.
        internal static string PortRule
        {
            // The same ports as AdminPorts and AdminUdpPorts are written out again here rather
            // than built from those constants, so a port change must be made in both places.
            get
            {
                return
                    "روی درگاه\u200Cهای TCP 11115 تا 11119، 12115 تا 12119، 21115 تا 21119، " +
                    "22115 تا 22119، 23115 تا 23119، 31115 تا 31119، 32115 تا 32119، " +
                    "41115 تا 41119 و 443 و درگاه\u200Cهای UDP 11116، 12116، 21116، " +
                    "22116، 23116، 31116، 32116 و 41116";
            }
        }
        /// <summary>
        /// Builds the full outbound rule from the administrator addresses, the legacy ranges and
        /// PortRule, in that order.
        /// </summary>
        internal static string OpenRule
        {
            get
            {
                return
                    "خروجی به " + AdminAddresses + " (برای سرورهای قبلی ساده\u200Cتر: کل بازه\u200Cهای " +
                    AdminLegacyRanges + ")، " + PortRule;
            }
        }

        internal static System.Collections.Generic.List<string> AdminAddressList()
        {
            return System.Text.RegularExpressions.Regex.Matches(AdminAddresses + " " + AdminLegacyRanges, @"\d{1,3}(?:\.\d{1,3}){3}")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToList();
        }

        internal static bool InRange(string ip, string cidr)
        {
            try
            {
                // With no slash, IndexOf returns -1 and Substring throws. The catch below turns
                // that exception into false.
                int slash = cidr.IndexOf('/');
                uint network = MilelixServerReach.ToUInt(cidr.Substring(0, slash));
                int bits = int.Parse(cidr.Substring(slash + 1), System.Globalization.CultureInfo.InvariantCulture);
                // A /0 block gets an explicit zero mask, because C# masks a uint shift count to
                // five bits, so a shift by 32 would leave all ones.
                uint mask = bits == 0 ? 0u : unchecked(0xFFFFFFFF << (32 - bits));
                // Any exception from ToUInt or from parsing the prefix length is caught, so
                // malformed input yields false rather than an error.
                return (MilelixServerReach.ToUInt(ip) & mask) == (network & mask);
            }
            catch (Exception) { return false; }
        }

        // Whole address ranges owned by the service.
        internal static readonly string[] DataCenterRanges =
        {
            "203.0.113.32/29", "203.0.113.40/29",
            "203.0.113.48/29", "203.0.113.56/29", "203.0.113.64/29", "203.0.113.72/29",
            "203.0.113.192/26"
        };

        internal static bool InDataCenter(string ip)
        {
            // Null is passed to InRange as an empty string, which fails parsing there and so
            // counts as outside every range.
            return DataCenterRanges.Any(r => InRange(ip ?? "", r));
        }

        // Owned by us: inside the service ranges or the public site address.
        internal static bool IsOurAddress(string ip)
        {
            // The site address must match exactly after trimming. A port suffix makes the
            // comparison fail.
            return InDataCenter(ip) || string.Equals((ip ?? "").Trim(), SiteAddress, StringComparison.Ordinal);
        }

        // Every service address kept in reports: the live and legacy relays and
        // id servers, the API front doors, the legacy hosts, the public address,
        // the range bases and the administrator addresses.
        internal static System.Collections.Generic.ICollection<string> KeepInReports()
        {
            // The ordinal set removes addresses that appear in several of the source tables.
            var keep = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (string endpoint in IdServers.Concat(Relays).Concat(LegacyIdServers).Concat(LegacyRelays)
                .Concat(ApiFronts).Concat(LegacyAddresses))
            {
                // Everything after the last colon is cut off. Entries that are not then a parsable
                // IP, such as host names, are left out of the set.
                string host = endpoint.Contains(":") ? endpoint.Substring(0, endpoint.LastIndexOf(':')) : endpoint;
                System.Net.IPAddress addr;
                if (System.Net.IPAddress.TryParse(host, out addr)) keep.Add(host);
            }
            keep.Add(SiteAddress);
            foreach (string range in DataCenterRanges) keep.Add(range.Substring(0, range.IndexOf('/')));
            foreach (string h in AdminAddressList()) keep.Add(h);
            return keep;
        }

        // Endpoints for the subscription profile, which must use the subscription
        // servers rather than the public set.
        internal static readonly string[] ProRendezvous = { "203.0.113.57:21116", "203.0.113.49:41116" };
        /// <summary>
        /// This list and the three public lists below are the last fallback in MoveEndpoint, used
        /// when neither live data nor Moves gives an answer.
        /// </summary>
        internal static readonly string[] ProRelays = { "203.0.113.57:21117", "203.0.113.57:11117", "203.0.113.57:31117", "203.0.113.49:41117" };
        internal static readonly string[] PublicRendezvous = { "203.0.113.73:21116", "203.0.113.41:12116" };
        internal static readonly string[] PublicRelays =
        {
            "203.0.113.73:21117", "203.0.113.73:11117", "203.0.113.73:31117",
            "203.0.113.41:21117", "203.0.113.49:21117"
        };
        // Id and relay servers retired by administrators but still recorded in
        // configurations already out there. Endpoint to its supported replacement.
        internal static readonly System.Collections.Generic.KeyValuePair<string, string>[] Moves =
        {
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.211:12116", "203.0.113.41:12116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.211:21116", "203.0.113.73:21116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.213:21116", "203.0.113.73:21116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.228:21116", "203.0.113.73:21116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.230:21116", "203.0.113.49:21116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.230:22116", "203.0.113.49:22116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.230:32116", "203.0.113.49:32116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.230:41116", "203.0.113.49:41116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.229:21116", "203.0.113.57:21116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.229:11116", "203.0.113.57:11116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.229:31116", "203.0.113.57:31116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.229:23116", "203.0.113.57:23116"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.211:21117", "203.0.113.73:21117"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.211:12117", "203.0.113.73:21117"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.213:21117", "203.0.113.73:21117"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.213:11117", "203.0.113.73:11117"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.213:31117", "203.0.113.73:31117"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.228:21117", "203.0.113.73:21117"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.230:21117", "203.0.113.49:21117"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.230:41117", "203.0.113.49:41117"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.229:21117", "203.0.113.57:21117"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.229:11117", "203.0.113.57:11117"),
            new System.Collections.Generic.KeyValuePair<string, string>("203.0.113.229:31117", "203.0.113.57:31117")
        };

        // True when the endpoint belongs to the subscription profile.
        internal static bool ProEndpoint(string host, int port)
        {
            if (port == 41116 || port == 41117) return true;
            return host == "203.0.113.229" && port != 23116;
        }

        // Which replacement serves a stale endpoint.
        internal static string MoveEndpoint(string host, int port, bool relay, LiveServers live)
        {
            // The profile chosen here decides which live list ("pro" or "public") and which
            // built-in list are searched.
            bool pro = ProEndpoint(host, port);
            Func<IEnumerable<string>, IEnumerable<string>> wellFormed = delegate(IEnumerable<string> list)
            {
                return (list ?? new string[0]).Where(delegate(string e)
                {
                    string h; int p;
                    return MilelixWrongCard.TryParseServer(e, out h, out p) && !IsLegacy(h) && !IsKnownFiltered(h);
                });
            };
            // With no live data, the list is empty and the method falls through to Moves and then
            // to the built-in lists.
            var liveForProfile = live == null ? new List<string>() : wellFormed(live.Profile(pro ? "pro" : "public", relay)).ToList();
            string portMatch = liveForProfile.FirstOrDefault(e => e.EndsWith(":" + port.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
            if (portMatch != null) return portMatch;
            string key = host + ":" + port.ToString(CultureInfo.InvariantCulture);
            // Moves is matched on the exact "host:port" text. The first pair whose key matches is
            // used.
            foreach (var pair in Moves)
                if (pair.Key == key) return pair.Value;
            // Reached only when neither a live port match nor a Moves entry exists. The first live
            // entry is taken whatever its port.
            if (liveForProfile.Count > 0) return liveForProfile[0];
            var fallback = wellFormed(relay ? (pro ? ProRelays : PublicRelays) : (pro ? ProRendezvous : PublicRendezvous));
            // First() throws if the filtered built-in list is empty.
            return fallback.First();
        }

        // One key of the options with every stale address in it corrected.
        internal static string MoveValue(string key, string value, LiveServers live, System.Func<string, int, bool> moveIt)
        {
            // A null value comes back as "", and an empty value comes back unchanged.
            if (string.IsNullOrEmpty(value)) return value ?? "";
            // For api-server the whole value is replaced by ApiDefault, including any path, not
            // just the host. A veto from moveIt keeps the original text.
            if (key == "api-server")
            {
                if (!HasOld(value)) return value;
                string apiHost; int apiPort;
                ApiEndpoint(value, out apiHost, out apiPort);
                if (moveIt != null && !moveIt(apiHost, apiPort)) return value;
                return ApiDefault;
            }
            bool relay = key == "relay-server";
            // Supplies the port for matches written without one, so that MoveEndpoint and moveIt
            // always receive a port number.
            int defaultPort = relay ? 21117 : 21116;
            // Each OldAddress match is rewritten on its own, and the text between matches is kept
            // as it was.
            return OldAddress.Replace(value, delegate(System.Text.RegularExpressions.Match m)
            {
                string host = m.Value.Contains(":") ? m.Value.Substring(0, m.Value.IndexOf(':')) : m.Value;
                // Group 2 is the optional port. Up to five digits are accepted, so a value such as
                // 99999 parses and is passed on unchanged.
                int port = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : defaultPort;
                if (moveIt != null && !moveIt(host, port)) return m.Value;
                string moved = MoveEndpoint(host, port, relay, live);
                if (!m.Groups[2].Success && moved.EndsWith(":" + defaultPort.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    moved = moved.Substring(0, moved.LastIndexOf(':'));
                return moved;
            });
        }

        // The stale endpoints in one options value, in the order they appear.
        internal static List<KeyValuePair<string, int>> OldEndpoints(string key, string value)
        {
            // Uses the same host and default-port rules as MoveValue, so the pairs listed here are
            // the ones MoveValue would pass to moveIt.
            var found = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrEmpty(value) || !HasOld(value)) return found;
            // An api-server value yields exactly one pair, taken from its first legacy address,
            // even when the value contains several.
            if (key == "api-server")
            {
                string apiHost; int apiPort; ApiEndpoint(value, out apiHost, out apiPort);
                found.Add(new KeyValuePair<string, int>(apiHost, apiPort));
                return found;
            }
            int defaultPort = key == "relay-server" ? 21117 : 21116;
            foreach (System.Text.RegularExpressions.Match m in OldAddress.Matches(value))
            {
                string host = m.Value.Contains(":") ? m.Value.Substring(0, m.Value.IndexOf(':')) : m.Value;
                found.Add(new KeyValuePair<string, int>(host,
                    m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : defaultPort));
            }
            return found;
        }

        private static void ApiEndpoint(string value, out string host, out int port)
        {
            var m = OldAddress.Match(value);
            host = m.Success ? (m.Value.Contains(":") ? m.Value.Substring(0, m.Value.IndexOf(':')) : m.Value) : "";
            port = m.Success && m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)
                : (value.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? 80 : 443);
        }

        // True when the value contains any legacy address.
        internal static bool HasOld(string value)
        {
            return OldAddress.IsMatch(value ?? "");
        }

        // Any address in the legacy range, with an optional port.
        private static readonly System.Text.RegularExpressions.Regex OldAddress =
            new System.Text.RegularExpressions.Regex(
                @"(?<![\d.])203\.0\.113\.(25[0-5]|2[0-4]\d)(?![\d.])(?::(\d{1,5}))?",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// The lock makes concurrent callers wait for one request instead of each sending their
        /// own. Within the ten-minute window, a later caller's timeoutMs has no effect.
        /// </summary>
        internal static LiveServers FetchLive(int timeoutMs)
        {
            lock (LiveLock)
            {
                if (liveTried && DateTime.UtcNow - liveAt < TimeSpan.FromMinutes(10)) return liveCache;
                liveCache = FetchLiveOnce(timeoutMs);
                liveAt = DateTime.UtcNow;
                liveTried = true;
                return liveCache;
            }
        }

        /// <summary>
        /// Sends "{}" as a POST and parses the reply. Any exception, including timeouts and the
        /// WebException that GetResponse throws for error statuses, yields null.
        /// </summary>
        private static LiveServers FetchLiveOnce(int timeoutMs)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ApiDefault + "/api/relay-config");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                // A null proxy makes the request go direct instead of through the system's proxy
                // settings.
                req.Proxy = null;
                byte[] body = Encoding.UTF8.GetBytes("{}");
                // The length is set before the request stream is opened, because HttpWebRequest
                // sends headers at that point.
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string json = r.ReadToEnd();
                    // The check runs after the whole body has been read and counts characters, not
                    // bytes. Longer replies are treated as a failure.
                    if (json.Length > 256 * 1024) return null;
                    return ParseLive(json);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Serializes FetchLive so the three cache fields are always read and written together.
        /// </summary>
        private static readonly object LiveLock = new object();

        // One entry of the published configuration: an object holding at most
        // one id and its own rendezvous and relay lists.
        private static readonly System.Text.RegularExpressions.Regex ConfigItem =
            new System.Text.RegularExpressions.Regex(@"\{[^{}]*\}",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures an id of 1 to 40 characters containing no quote.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ItemId =
            new System.Text.RegularExpressions.Regex(@"""id""\s*:\s*""([^""]{1,40})""",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// The array body runs up to the first "]", so list entries cannot contain that character.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ListField =
            new System.Text.RegularExpressions.Regex(
                @"""(rendezvous_servers|relay_servers)""\s*:\s*\[([^\]]*)\]",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Each list entry must be 1 to 80 characters with no quote in it.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Quoted =
            new System.Text.RegularExpressions.Regex(@"""([^""]{1,80})""",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Only brace pairs with no brace inside them are examined, so an id and its lists must sit
        /// in the same innermost object. For {"id":"Pro","relay_servers":["h:21117"]}, "h:21117" is
        /// added to Relays and to the "pro" relay list. Objects without an id are filed under the
        /// empty id.
        /// </summary>
        internal static LiveServers ParseLive(string json)
        {
            var live = new LiveServers();
            foreach (System.Text.RegularExpressions.Match m in ConfigItem.Matches(json ?? ""))
            {
                var idm = ItemId.Match(m.Value);
                string id = idm.Success ? idm.Groups[1].Value.Trim().ToLowerInvariant() : "";
                foreach (System.Text.RegularExpressions.Match f in ListField.Matches(m.Value))
                {
                    bool relay = f.Groups[1].Value == "relay_servers";
                    var whole = relay ? live.Relays : live.Rendezvous;
                    // Creates the per-id list on first use, so an object whose entries are all
                    // rejected still leaves an empty list behind.
                    var profile = live.ProfileList(id, relay);
                    foreach (System.Text.RegularExpressions.Match q in Quoted.Matches(f.Groups[2].Value))
                    {
                        string ep = q.Groups[1].Value.Trim();
                        string host; int port;
                        // Entries that TryParseServer rejects are left out of both the combined
                        // list and the per-id list.
                        if (!MilelixWrongCard.TryParseServer(ep, out host, out port)) continue;
                        // Duplicates are skipped regardless of case, so the first spelling seen is
                        // the one kept.
                        if (!whole.Contains(ep, StringComparer.OrdinalIgnoreCase)) whole.Add(ep);
                        if (!profile.Contains(ep, StringComparer.OrdinalIgnoreCase)) profile.Add(ep);
                    }
                }
            }
            // A reply with no usable entries returns null, which callers cannot tell apart from a
            // failed request.
            if (live.Rendezvous.Count + live.Relays.Count > 0) return live;
            return null;
        }
    }

    /// <summary>
    /// Collects the endpoints from one parsed reply, both merged across all entries and split by
    /// entry id. MoveEndpoint reads only the "pro" and "public" ids.
    /// </summary>
    internal sealed class LiveServers
    {
        /// <summary>
        /// The merged lists hold every accepted endpoint from every entry, each one once, in the
        /// order first seen.
        /// </summary>
        internal readonly System.Collections.Generic.List<string> Rendezvous = new System.Collections.Generic.List<string>();
        internal readonly System.Collections.Generic.List<string> Relays = new System.Collections.Generic.List<string>();

        // Per-profile lists, keyed by configuration id and kind.
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> profiles =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(StringComparer.Ordinal);

        /// <summary>
        /// The key joins the id and the kind, e.g. "pro|relay" or "public|id". A missing list is
        /// created and stored, so calling this method changes the dictionary.
        /// </summary>
        internal System.Collections.Generic.List<string> ProfileList(string id, bool relay)
        {
            string key = (id ?? "") + (relay ? "|relay" : "|id");
            System.Collections.Generic.List<string> found;
            if (!profiles.TryGetValue(key, out found)) profiles[key] = found = new System.Collections.Generic.List<string>();
            return found;
        }

        /// <summary>
        /// Unlike ProfileList, this stores nothing: a missing key yields a fresh empty list that is
        /// not kept.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<string> Profile(string id, bool relay)
        {
            System.Collections.Generic.List<string> found;
            return profiles.TryGetValue((id ?? "") + (relay ? "|relay" : "|id"), out found) ? found : new System.Collections.Generic.List<string>();
        }
    }
}
