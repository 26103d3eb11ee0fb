using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PrilaVia
{
    // Windows-side probes for the server reach check: TCP connects, system commands, security products,
    // VPN adapters and the proxy setting.
    internal static class NativeServerReach
    {
        /// <summary>
        /// Full path of a program in the Windows System32 folder.
        /// </summary>
        internal static string System32(string file)
        {
            return Path.Combine(Environment.SystemDirectory, file);
        }

        /// <summary>
        /// One TCP connect to the endpoint within timeoutMs.
        /// </summary>
        internal static ReachProbe Tcp(ReachEndpoint endpoint, int timeoutMs)
        {
            return Tcp(endpoint, timeoutMs, null);
        }

        /// <summary>
        /// Same, from the given local address (null: the one Windows chooses).
        /// </summary>
        internal static ReachProbe Tcp(ReachEndpoint endpoint, int timeoutMs, string localAddress)
        {
            var ip = Resolve(endpoint.Host, timeoutMs).FirstOrDefault();
            if (ip == null) return new ReachProbe { Endpoint = endpoint, DnsFailed = true };
            return Connect(endpoint, ip, timeoutMs, localAddress);
        }

        /// <summary>
        /// Probes every endpoint (in parallel); one probe per endpoint address.
        /// </summary>
        internal static List<ReachProbe> ProbeAll(IList<ReachEndpoint> endpoints)
        {
            var list = (endpoints ?? new ReachEndpoint[0]).ToList();
            // Each name is resolved once, all names at the same time.
            var names = list.Select(e => e.Host).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var lookups = names.Select(n => Task.Factory.StartNew(() => Resolve(n, MilelixServerReach.TcpTimeoutMs), TaskCreationOptions.LongRunning)).ToList();
            var resolved = new Dictionary<string, List<IPAddress>>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < names.Count; i++) resolved[names[i]] = lookups[i].Result;

            var jobs = new List<Func<ReachProbe>>();
            foreach (var e in list)
            {
                var endpoint = e;
                var addresses = resolved[e.Host];
                if (addresses.Count == 0) jobs.Add(() => new ReachProbe { Endpoint = endpoint, DnsFailed = true });
                foreach (var a in addresses) { var ip = a; jobs.Add(() => Connect(endpoint, ip, MilelixServerReach.TcpTimeoutMs, null)); }
            }
            var tasks = jobs.Select(j => Task.Factory.StartNew(j, TaskCreationOptions.LongRunning)).ToArray();
            Task.WaitAll(tasks);
            return tasks.Select(t => t.Result).ToList();
        }

        // IPv4 addresses of a host (the address itself for an IPv4 literal); empty when the name does not resolve in time.
        static List<IPAddress> Resolve(string host, int timeoutMs)
        {
            IPAddress literal;
            if (IPAddress.TryParse(host ?? "", out literal))
                return literal.AddressFamily == AddressFamily.InterNetwork ? new List<IPAddress> { literal } : new List<IPAddress>();
            try
            {
                var lookup = Dns.GetHostAddressesAsync(host);
                if (!lookup.Wait(timeoutMs)) return new List<IPAddress>();
                return lookup.Result.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct().ToList();
            }
            catch (Exception) { return new List<IPAddress>(); }
        }

        static ReachProbe Connect(ReachEndpoint endpoint, IPAddress ip, int timeoutMs, string localAddress)
        {
            var probe = new ReachProbe { Endpoint = endpoint, Ip = ip.ToString() };
            var watch = Stopwatch.StartNew();
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    if (localAddress != null) socket.Bind(new IPEndPoint(IPAddress.Parse(localAddress), 0));
                    var connect = socket.BeginConnect(new IPEndPoint(ip, endpoint.Port), null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(timeoutMs)) { probe.Error = (int)SocketError.TimedOut; }
                    else { socket.EndConnect(connect); probe.Ok = true; }
                }
            }
            catch (SocketException ex) { probe.Error = ex.NativeErrorCode != 0 ? ex.NativeErrorCode : (int)ex.SocketErrorCode; }
            catch (Exception ex) { probe.Error = -1; probe.ErrorName = ex.GetBaseException().Message; }
            probe.Ms = watch.ElapsedMilliseconds;
            if (!probe.Ok && probe.ErrorName == null)
                probe.ErrorName = Enum.IsDefined(typeof(SocketError), probe.Error) ? ((SocketError)probe.Error).ToString() : "WSA " + probe.Error.ToString(CultureInfo.InvariantCulture);
            return probe;
        }

        /// <summary>
        /// Runs a command and keeps the output read so far when it times out (DiagnosticEngine.RunCommand
        /// with a negative budget counted as none).
        /// </summary>
        internal static CommandResult RunPartial(string file, string arguments, int timeoutMs)
        {
            return DiagnosticEngine.RunCommand(file, arguments, Math.Max(0, timeoutMs));
        }

        /// <summary>
        /// Names of the installed antivirus / firewall products.
        /// </summary>
        internal static List<string> SecurityProducts(Action<string> log)
        {
            var names = new List<string>();
            foreach (var kind in new[] { "AntiVirusProduct", "FirewallProduct" })
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT displayName, productState FROM " + kind))
                    {
                        searcher.Options.Timeout = TimeSpan.FromSeconds(8);
                        foreach (ManagementObject item in searcher.Get())
                            using (item)
                            {
                                // Bit 12 of productState is set while the product's protection is on.
                                var state = Convert.ToInt64(item["productState"] ?? 0, CultureInfo.InvariantCulture);
                                var name = Convert.ToString(item["displayName"], CultureInfo.InvariantCulture);
                                if ((state & 0x1000) != 0 && !string.IsNullOrWhiteSpace(name)) names.Add(name.Trim());
                            }
                    }
                }
                catch (Exception ex) { log("Security products (" + kind + "): " + ex.GetBaseException().Message); }
            }
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Names of the VPN / virtual adapters that are up. host is an address whose route is
        /// checked (null for none); hostValid and hostError tell whether it could be used.
        /// </summary>
        internal static List<string> VpnAdapters(string host, out bool hostValid, out string hostError)
        {
            hostValid = false;
            hostError = null;
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && MilelixServerReach.VpnName(n.Name + " " + n.Description)).ToList();
            if (host != null)
            {
                try
                {
                    // The adapter Windows sends the host's traffic through goes first.
                    uint index;
                    var error = GetBestInterface(BitConverter.ToUInt32(IPAddress.Parse(host).GetAddressBytes(), 0), out index);
                    if (error != 0) throw new System.ComponentModel.Win32Exception(error);
                    hostValid = true;
                    var best = adapters.FirstOrDefault(n => Index(n) == index);
                    if (best != null) { adapters.Remove(best); adapters.Insert(0, best); }
                }
                catch (Exception ex) { hostError = ex.GetBaseException().Message; }
            }
            return adapters.Select(n => n.Name == n.Description ? n.Name : n.Name + " (" + n.Description + ")").Distinct().ToList();
        }

        /// <summary>
        /// The IPv4 addresses of the adapters that are up, each with its adapter's VPN name check.
        /// </summary>
        internal static List<KeyValuePair<string, bool>> OwnAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(u => new KeyValuePair<string, bool>(u.Address.ToString(), MilelixServerReach.VpnName(n.Name + " " + n.Description)))).ToList();
        }

        static long Index(NetworkInterface n)
        {
            try { return n.GetIPProperties().GetIPv4Properties().Index; } catch (Exception) { return -1; }
        }

        [DllImport("iphlpapi.dll")]
        static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

        /// <summary>
        /// The system proxy setting as text.
        /// </summary>
        internal static string ProxyText()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                var enabled = key != null && Convert.ToInt32(key.GetValue("ProxyEnable", 0), CultureInfo.InvariantCulture) != 0;
                var server = key == null ? null : key.GetValue("ProxyServer") as string;
                var script = key == null ? null : key.GetValue("AutoConfigURL") as string;
                var parts = new List<string>();
                if (enabled && !string.IsNullOrWhiteSpace(server)) parts.Add("پروکسی " + server.Trim());
                if (!string.IsNullOrWhiteSpace(script)) parts.Add("اسکریپت پروکسی (PAC) " + script.Trim());
                return parts.Count == 0 ? "بدون پروکسی" : string.Join("؛ ", parts.ToArray());
            }
        }
    }
}
