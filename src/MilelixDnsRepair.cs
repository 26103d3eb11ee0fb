using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    /// <summary>
    /// Puts back the DNS settings saved before the DNS step changed them.
    /// </summary>
    internal static class MilelixDnsRepair
    {
        /// <summary>Where the DNS step keeps the previous settings (a field, so tests can move it).</summary>
        internal static string BackupPath = Path.Combine(MilelixDataFiles.ToolFolder, "DnsBackup.txt");

        /// <summary>True when a DNS backup file exists, so a restore can be offered.</summary>
        internal static bool HasBackup
        {
            // File.Exists answers false for a null path or an unreadable location.
            get { return File.Exists(BackupPath); }
        }

        /// <summary>The saved DNS setting of one network card.</summary>
        internal sealed class CardDns
        {
            internal string Card;
            internal string Id;
            internal bool Dhcp;
            internal List<string> Servers = new List<string>();

            internal string Text
            {
                get { return Dhcp ? "خودکار (DHCP)" : (Servers.Count == 0 ? "خالی" : string.Join("، ", Servers)); }
            }
        }

        /// <summary>The backup file's text: key=value lines after a comment line.</summary>
        internal static string Format(CardDns card)
        {
            return "# DNS settings before the DNS step of the support tool changed them\r\n"
                + "saved=" + DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture) + "\r\n"
                + "card=" + card.Card + "\r\nid=" + card.Id + "\r\nmode=" + (card.Dhcp ? "dhcp" : "static") + "\r\n"
                + "servers=" + string.Join(",", card.Servers) + "\r\n";
        }

        /// <summary>Reads Format's text; throws InvalidDataException when the card or the mode is missing.</summary>
        internal static CardDns Parse(string text)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#", StringComparison.Ordinal) || eq <= 0) continue;
                values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            string card, mode, id, servers;
            if (!values.TryGetValue("card", out card) || card.Length == 0 || !values.TryGetValue("mode", out mode)
                || (mode != "dhcp" && mode != "static"))
                throw new InvalidDataException("card or mode missing");
            values.TryGetValue("id", out id);
            values.TryGetValue("servers", out servers);
            var result = new CardDns { Card = card, Id = id, Dhcp = mode == "dhcp" };
            result.Servers.AddRange((servers ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            if (!result.Dhcp && result.Servers.Count == 0) throw new InvalidDataException("static mode without servers");
            return result;
        }

        /// <summary>Writes the backup; an existing one is kept, since it holds the settings from before the first change.</summary>
        internal static bool Save(CardDns card)
        {
            if (HasBackup) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(BackupPath));
            File.WriteAllText(BackupPath, Format(card), new UTF8Encoding(false));
            return true;
        }

        /// <summary>Sets a card's IPv4 DNS with netsh; returns null on success, else what failed.</summary>
        internal static string SetServers(string card, bool dhcp, IList<string> servers, Action<string> log)
        {
            string netsh = NativeServerReach.System32("netsh.exe");
            var commands = new List<string>();
            if (dhcp) commands.Add("interface ipv4 set dnsservers name=\"" + card + "\" source=dhcp");
            else
                for (int i = 0; i < servers.Count; i++)
                    commands.Add(i == 0
                        ? "interface ipv4 set dnsservers name=\"" + card + "\" source=static address=" + servers[0] + " register=primary validate=no"
                        : "interface ipv4 add dnsservers name=\"" + card + "\" address=" + servers[i] + " index=" + (i + 1) + " validate=no");
            foreach (var command in commands)
            {
                var run = DiagnosticEngine.RunCommand(netsh, command, 30000);
                log("netsh " + command + ": exit=" + run.ExitCode);
                if (run.TimedOut || run.ExitCode != 0)
                    return "netsh exit " + run.ExitCode + (string.IsNullOrWhiteSpace(run.Output) ? "" : ": " + run.Output.Trim());
            }
            return null;
        }

        internal static MaintenanceResult Restore()
        {
            var result = new MaintenanceResult();
            if (!HasBackup)
            {
                result.Message = "پشتیبانی از تنظیم قبلی DNS پیدا نشد؛ این ابزار DNS را تغییر نداده است و چیزی برای بازگردانی نیست.";
                return result;
            }
            CardDns saved;
            try { saved = Parse(File.ReadAllText(BackupPath)); }
            catch (Exception ex)
            {
                result.Message = "فایل پشتیبان DNS خوانا نیست (" + BackupPath + "): " + ex.GetBaseException().Message;
                return result;
            }
            string failure;
            try { failure = SetServers(saved.Card, saved.Dhcp, saved.Servers, result.Log); }
            catch (Exception ex) { failure = ex.GetBaseException().Message; }
            if (failure != null)
            {
                result.Log("DNS restore failed: " + failure);
                result.Message = "بازگردانی DNS کارت «" + saved.Card + "» انجام نشد؛ پشتیبان نگه داشته شد: " + failure;
                return result;
            }
            // The backup is used up once the card has its old setting back.
            File.Delete(BackupPath);
            result.Success = result.Changed = true;
            result.Message = "DNS کارت «" + saved.Card + "» به تنظیم قبلی (" + saved.Text + ") برگشت.";
            return result;
        }
    }
}
