/*
 * Reads and changes the app's config copies, and inspects the running app's TCP links and the
 * default route. Copies decodes every existing config file with the machine key. DirectOption and
 * TurnOff both work from that list, and TurnOff writes a changed copy back through a NativeEchoOps
 * helper. ServiceLinks matches netstat rows to the app's process ids, DefaultCard reads the IPv4
 * routing table, and Reaches runs a timed TCP connect from a chosen local address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    // Windows implementation of IWrongCardOps: the app config files, netstat and the routing table.
    internal sealed class NativeWrongCardOps : IWrongCardOps
    {
        private readonly Action<string> log;
        /// <summary>
        /// Backs up and writes config files under the "WrongCard" label.
        /// </summary>
        private readonly NativeEchoOps files;

        // "  TCP    192.168.1.5:50123    203.0.113.73:21116    ESTABLISHED     4321"
        static readonly Regex NetstatRow = new Regex(@"^\s*TCP\s+(\d{1,3}(?:\.\d{1,3}){3}):\d+\s+(\d{1,3}(?:\.\d{1,3}){3}):(\d+)\s+(\S+)\s+(\d+)\s*$", RegexOptions.CultureInvariant);

        internal NativeWrongCardOps(Action<string> log)
        {
            this.log = log;
            files = new NativeEchoOps(log, "WrongCard");
        }

        // The app's config files that exist, with their text.
        private List<(AppConfigLocation Location, string Text, bool Encrypted)> Copies(out byte[] key)
        {
            // The key stays null when no config file exists, and it is fetched once, on the first
            // file found.
            key = null;
            var found = new List<(AppConfigLocation, string, bool)>();
            foreach (var location in MilelixAppConfig.SystemLocations().Where(l => File.Exists(l.Path)))
            {
                key = key ?? MilelixAppConfig.MachineKey();
                bool encrypted;
                // The encrypted flag is kept so TurnOff can write the copy back in the same form.
                var text = MilelixAppConfig.Decode(File.ReadAllBytes(location.Path), key, out encrypted);
                found.Add((location, text, encrypted));
            }
            return found;
        }

        public string DirectOption()
        {
            byte[] key;
            // Copies without the option give null and are dropped, so the result is the first
            // copy's "on" value, else the first copy's value, else null.
            var values = Copies(out key).Select(c => MilelixAppConfig.GetOption(c.Text, MilelixWrongCard.Option)).Where(v => v != null).ToList();
            // One copy with the option on is enough for the service to use it.
            return values.FirstOrDefault(MilelixEchoOption.On) ?? values.FirstOrDefault();
        }

        public List<MilelixWrongCard.Link> ServiceLinks()
        {
            var pids = new HashSet<int>();
            // Only the ids are kept, and each Process object is disposed at once.
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(UnifiedInstalled.ExecutableName))) using (p) pids.Add(p.Id);
            var links = new List<MilelixWrongCard.Link>();
            // With no app process there is nothing to match, so netstat is not run.
            if (pids.Count == 0) { log("No MilelixDesk process runs"); return links; }
            var netstat = DiagnosticEngine.RunCommand(NativeServerReach.System32("netstat.exe"), "-ano -p TCP", 15000);
            foreach (var line in (netstat.Output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var m = NetstatRow.Match(line);
                // The groups are the local IP, remote IP, remote port, state and PID, and rows of
                // other processes are skipped.
                if (!m.Success || !pids.Contains(int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture))) continue;
                // Example: remote port 21116 gives 116 modulo 1000 and is kept, while 21121 gives
                // 121 and is skipped.
                var port = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                var local = m.Groups[1].Value;
                // Server ports are x115..x119; listening rows and loopback talk are not server links.
                if (port % 1000 < 115 || port % 1000 > 119 || local == "0.0.0.0" || local.StartsWith("127.", StringComparison.Ordinal)) continue;
                links.Add(new MilelixWrongCard.Link { Local = local, Remote = m.Groups[2].Value, Port = port, State = m.Groups[4].Value });
            }
            return links;
        }

        public string DefaultCard()
        {
            var routes = DiagnosticEngine.RunCommand(NativeServerReach.System32("route.exe"), "print -4", 15000);
            // Gives null when the route output yields no default route.
            var route = MilelixServerReach.DefaultRoute(MilelixServerReach.ParseRoutes(routes.Output));
            return route == null ? null : route.Interface;
        }

        public bool Reaches(string localAddress, string host, int port)
        {
            // The connect uses the host's first IPv4 address and waits 3 s, and a null local
            // address lets Windows pick the card.
            var probe = NativeServerReach.Tcp(new ReachEndpoint { Host = host, Port = port, Source = "app" }, 3000, localAddress);
            log("Reach " + host + ":" + port.ToString(CultureInfo.InvariantCulture) + " from " + (localAddress ?? "default card") + ": " +
                (probe.Ok ? "ok" : probe.Error.ToString(CultureInfo.InvariantCulture) + " " + probe.ErrorName));
            return probe.Ok;
        }

        public string Backup()
        {
            // Only files that exist are backed up, and the result is whatever the echo helper's
            // Backup returns.
            return files.Backup(MilelixAppConfig.SystemLocations().Where(l => File.Exists(l.Path)).ToList());
        }

        public void TurnOff()
        {
            byte[] key;
            foreach (var copy in Copies(out key))
            {
                bool changed;
                // Copies whose option is not on are left unchanged.
                if (!MilelixEchoOption.On(MilelixAppConfig.GetOption(copy.Text, MilelixWrongCard.Option))) continue;
                var text = MilelixAppConfig.SetOption(copy.Text, MilelixWrongCard.Option, "N", out changed);
                // An unchanged text is not rewritten, so the file is not touched needlessly.
                if (!changed) continue;
                // The copy is re-encoded with its own encryption flag and the key read in Copies.
                files.Write(copy.Location.Path, MilelixAppConfig.Encode(text, copy.Encrypted, key));
                log("Turned " + MilelixWrongCard.Option + " off in " + copy.Location.Path);
            }
        }

        public void Log(string text) { log(text); }
    }
}
