using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>
    /// The connection and DNS step of a run: checks name resolution and, when the policy allows,
    /// changes DNS (backing up the previous settings for MilelixDnsRepair).
    /// </summary>
    internal static class UnifiedDns
    {
        /// <summary>Set when the user chose "DNS تغییر نکند" (box or --no-dns); the step is then skipped.</summary>
        internal static volatile bool SkipByUser;

        /// <summary>Set by the program's start; without it the step never changes DNS.</summary>
        internal static volatile bool PolicyEnabled;

        /// <summary>Public resolvers tried, in order, when the card's DNS cannot resolve the service's names.</summary>
        internal static readonly string[] Candidates = { "8.8.8.8", "1.1.1.1", "9.9.9.9", "4.2.2.4" };

        internal const string NoteName = "dalmeza - تغییر DNS.txt";

        /// <summary>
        /// Runs the step. desktop is where a user-facing note may be written; report receives
        /// (stage, status, detail) rows.
        /// </summary>
        internal static MaintenanceResult Configure(string desktop, Action<string, string, string> report)
        {
            var result = new MaintenanceResult();
            if (SkipByUser)
            {
                result.Success = true;
                result.Message = "به انتخاب کاربر («DNS تغییر نکند») DNS بررسی و تغییر داده نشد.";
                return result;
            }
            var hosts = ServiceHosts();
            var failed = Unresolved(hosts, result.Log);
            if (failed.Count == 0)
            {
                result.Success = true;
                result.Message = "نام همهٔ " + hosts.Count + " سرور dalmeza درست شناسایی می\u200Cشود؛ DNS تغییری لازم نداشت.";
                return result;
            }
            string names = "نام " + failed.Count + " از " + hosts.Count + " سرور dalmeza (" + string.Join("، ", failed) + ") شناسایی نشد";
            if (!PolicyEnabled)
            {
                result.Message = names + "؛ DNS تغییر داده نشد.";
                return result;
            }
            try
            {
                var card = ActiveCard();
                if (card == null) { result.Message = names + " و کارت شبکهٔ فعالی با دروازهٔ پیش\u200Cفرض پیدا نشد؛ DNS تغییر داده نشد."; return result; }
                var chosen = Candidates.Where(s => Answers(new IPEndPoint(IPAddress.Parse(s), 53), failed[0], 2000)).Take(2).ToList();
                result.Log("Working resolvers for " + failed[0] + ": " + (chosen.Count == 0 ? "none" : string.Join(", ", chosen)));
                if (chosen.Count == 0) { result.Message = names + " و هیچ\u200Cیک از DNSهای جایگزین (" + string.Join("، ", Candidates) + ") پاسخ نداد؛ DNS تغییر داده نشد."; return result; }
                var before = Current(card);
                result.Log("Card " + card.Name + " " + card.Id + " DNS before: " + (before.Dhcp ? "dhcp" : string.Join(",", before.Servers)));
                bool fresh = MilelixDnsRepair.Save(before);
                result.Log(fresh ? "DNS backup written: " + MilelixDnsRepair.BackupPath : "DNS backup kept from an earlier change: " + MilelixDnsRepair.BackupPath);
                string failure;
                // netsh that cannot be started throws before any change, like a refused command.
                try { failure = MilelixDnsRepair.SetServers(card.Name, false, chosen, result.Log); }
                catch (Exception ex) { failure = ex.GetBaseException().Message; }
                if (failure != null)
                {
                    // A backup made just now would offer a false restore while the card keeps its old setting;
                    // after a partial change (the first server set, a later one refused) it is kept.
                    bool unchanged;
                    try { unchanged = Current(card).Text == before.Text; } catch (Exception) { unchanged = false; }
                    if (fresh && unchanged) File.Delete(MilelixDnsRepair.BackupPath);
                    result.Message = names + "؛ تغییر DNS کارت «" + card.Name + "» انجام نشد: " + failure;
                    return result;
                }
                result.Changed = true;
                try { DiagnosticEngine.RunCommand(NativeServerReach.System32("ipconfig.exe"), "/flushdns", 15000); } catch (Exception) { }
                string note = Note(desktop, card.Name, before, chosen);
                result.Log(note == null ? "Desktop note not written." : "Desktop note: " + note);
                report("اتصال و DNS", "اطلاع", "پشتیبان تنظیم قبلی DNS: " + MilelixDnsRepair.BackupPath + (note == null ? "" : "؛ توضیح روی دسکتاپ: " + Path.GetFileName(note)));
                var still = Unresolved(hosts, result.Log);
                result.Success = still.Count == 0;
                result.Message = names + "؛ DNS کارت «" + card.Name + "» از " + before.Text + " به " + string.Join("، ", chosen) + " تغییر کرد"
                    + (still.Count == 0 ? " و نام سرورها اکنون شناسایی می\u200Cشود." : "، ولی نام " + still.Count + " سرور هنوز شناسایی نمی\u200Cشود.")
                    + " بازگردانی: ابزارها ← بازگردانی تغییر DNS.";
            }
            catch (Exception ex)
            {
                result.Log("DNS step failed: " + ex);
                result.Message = names + "؛ بررسی یا تغییر DNS کامل نشد: " + ex.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>The host names of the service's id servers and its API, without ports.</summary>
        internal static List<string> ServiceHosts()
        {
            return MilelixServers.IdNames.Select(n => n.Substring(0, n.LastIndexOf(':')))
                .Concat(new[] { new Uri(MilelixServers.ApiDefault).Host })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The hosts that do not resolve within 5 seconds, looked up in parallel.</summary>
        static List<string> Unresolved(List<string> hosts, Action<string> log)
        {
            var lookups = hosts.Select(h => Task.Run(() => Dns.GetHostAddresses(h))).ToArray();
            try { Task.WaitAll(lookups, 5000); } catch (AggregateException) { }
            var failed = new List<string>();
            for (int i = 0; i < hosts.Count; i++)
            {
                var ok = lookups[i].Status == TaskStatus.RanToCompletion && lookups[i].Result.Length > 0;
                log("Resolve " + hosts[i] + ": " + (ok ? string.Join(",", lookups[i].Result.Select(a => a.ToString()))
                    : lookups[i].IsFaulted ? lookups[i].Exception.GetBaseException().Message : "no answer"));
                if (!ok) failed.Add(hosts[i]);
            }
            return failed;
        }

        /// <summary>The first card that is up and has an IPv4 default gateway.</summary>
        static NetworkInterface ActiveCard()
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)));
        }

        /// <summary>The card's own DNS setting from its TCP/IP registry key: a NameServer list, or empty for DHCP.</summary>
        static MilelixDnsRepair.CardDns Current(NetworkInterface card)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + card.Id))
            {
                if (key == null) throw new InvalidOperationException("TCP/IP settings of card " + card.Name + " (" + card.Id + ") not found in the registry");
                var saved = new MilelixDnsRepair.CardDns { Card = card.Name, Id = card.Id };
                saved.Servers.AddRange(((key.GetValue("NameServer") as string) ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                saved.Dhcp = saved.Servers.Count == 0;
                return saved;
            }
        }

        /// <summary>True when the resolver gives an address for host within timeoutMs.</summary>
        internal static bool Answers(IPEndPoint server, string host, int timeoutMs)
        {
            try
            {
                using (var udp = new UdpClient(server.AddressFamily))
                {
                    udp.Client.ReceiveTimeout = timeoutMs;
                    var id = (ushort)new Random().Next(1, 65535);
                    var query = Query(host, id);
                    udp.Send(query, query.Length, server);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    return Answered(udp.Receive(ref from), id);
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>A recursive DNS query for the A record of host.</summary>
        internal static byte[] Query(string host, ushort id)
        {
            var bytes = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in host.TrimEnd('.').Split('.'))
            {
                var text = Encoding.ASCII.GetBytes(label);
                bytes.Add((byte)text.Length);
                bytes.AddRange(text);
            }
            bytes.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            return bytes.ToArray();
        }

        /// <summary>True for a reply to query id with no error and at least one answer.</summary>
        internal static bool Answered(byte[] reply, ushort id)
        {
            return reply != null && reply.Length >= 12 && reply[0] == (byte)(id >> 8) && reply[1] == (byte)id
                && (reply[2] & 0x80) != 0 && (reply[3] & 0x0F) == 0 && (reply[6] << 8 | reply[7]) > 0;
        }

        static string Note(string desktop, string card, MilelixDnsRepair.CardDns before, List<string> chosen)
        {
            try
            {
                if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) return null;
                var path = Path.Combine(desktop, NoteName);
                File.WriteAllText(path, "ابزار پشتیبانی dalmeza در " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " چون نام سرورهای dalmeza شناسایی نمی\u200Cشد، DNS کارت «"
                    + card + "» را از " + before.Text + " به " + string.Join("، ", chosen) + " تغییر داد.\r\n"
                    + "تنظیم قبلی در این فایل ذخیره است: " + MilelixDnsRepair.BackupPath + "\r\n"
                    + "برای بازگردانی، ابزار را باز کنید و «ابزارها ← بازگردانی تغییر DNS» را بزنید.\r\n", new UTF8Encoding(true));
                return path;
            }
            catch (Exception) { return null; }
        }
    }
}
