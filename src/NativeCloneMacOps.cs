/*
 * Supplies the Windows operations behind ICloneMacOps: listing active physical network cards with
 * usable hardware addresses, finding each card's adapter class key in the 64-bit HKLM registry,
 * and reading and removing its NetworkAddress override. It also exports that key with reg.exe,
 * reads the computer model through WMI and restarts a card with netsh. The path that ClassKey
 * returns is the one Override, Export and RemoveOverride take. Every method logs through the
 * constructor's delegate, and failures of outside commands surface as IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>The production network-card operations for the cloned-computer ID reset.</summary>
    internal sealed class NativeCloneMacOps : ICloneMacOps
    {
        private readonly Action<string> log;

        internal NativeCloneMacOps(Action<string> log)
        {
            // A null delegate becomes a no-op, so log can be called without checks.
            this.log = log ?? (t => { });
        }

        public List<MacCard> Cards()
        {
            // Physical adapters per WMI; when WMI cannot be asked, every active card stays a candidate.
            HashSet<string> physical = null;
            // The WMI GUIDs collected here are compared below with NetworkInterface.Id, ignoring
            // case.
            try
            {
                physical = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT GUID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
                {
                    foreach (ManagementBaseObject o in searcher.Get())
                    {
                        string guid = o["GUID"] as string;
                        if (guid != null) physical.Add(guid);
                    }
                }
            }
            catch (Exception e)
            {
                // Resetting to null drops a partly filled set, so a WMI failure partway through
                // never filters by an incomplete list.
                physical = null;
                log("Physical adapters not known (WMI): " + e.GetBaseException().Message);
            }
            // Each entry pairs a has-gateway flag with the card, used only for ordering.
            // OrderByDescending is a stable sort, so cards with equal flags keep the order in
            // which the system listed them.
            List<KeyValuePair<bool, MacCard>> cards = new List<KeyValuePair<bool, MacCard>>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only cards that are up and are neither loopback nor tunnel stay candidates.
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                if (physical != null && !physical.Contains(nic.Id)) continue;
                byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
                // Cards whose address MilelixCloneMac.Usable rejects are skipped.
                if (!MilelixCloneMac.Usable(mac)) continue;
                bool gateway = false;
                try { gateway = nic.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(System.Net.IPAddress.Any)); }
                catch (Exception) { }
                cards.Add(new KeyValuePair<bool, MacCard>(gateway, new MacCard
                {
                    Id = nic.Id, Name = nic.Name, Description = nic.Description, Mac = mac, MacText = MilelixCloneMac.Text(mac)
                }));
            }
            // The card with a default gateway carries the traffic, so it comes first.
            return cards.OrderByDescending(c => c.Key).Select(c => c.Value).ToList();
        }

        private static RegistryKey Machine()
        {
            // The 64-bit view makes a 32-bit process see the same adapter keys instead of
            // redirected ones.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        /// <summary>
        /// Returns ClassRoot, a backslash and the name of the subkey whose NetCfgInstanceId equals
        /// the card's Id, ignoring case. It returns null when none matches and throws IOException
        /// when ClassRoot itself is missing.
        /// </summary>
        public string ClassKey(MacCard card)
        {
            using (RegistryKey root = Machine())
            using (RegistryKey adapters = root.OpenSubKey(MilelixCloneMac.ClassRoot))
            {
                if (adapters == null) throw new IOException(@"HKLM\" + MilelixCloneMac.ClassRoot + " not found");
                foreach (string name in adapters.GetSubKeyNames())
                {
                    // Subkeys that deny read access are skipped, so one protected entry does not
                    // stop the search.
                    try
                    {
                        using (RegistryKey sub = adapters.OpenSubKey(name))
                        {
                            if (sub != null && string.Equals(sub.GetValue("NetCfgInstanceId") as string, card.Id, StringComparison.OrdinalIgnoreCase))
                                return MilelixCloneMac.ClassRoot + "\\" + name;
                        }
                    }
                    catch (System.Security.SecurityException) { }
                }
            }
            return null;
        }

        public string Override(string classKey)
        {
            using (RegistryKey root = Machine())
            using (RegistryKey key = root.OpenSubKey(classKey))
            {
                // Null when the key is gone, or when NetworkAddress is absent or not a string.
                return key == null ? null : key.GetValue("NetworkAddress") as string;
            }
        }

        public string Model()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
            {
                foreach (ManagementBaseObject o in searcher.Get())
                {
                    // Only the first Win32_ComputerSystem row is used, and missing fields become
                    // empty. A row with neither field gives an empty string, while no row at all
                    // gives null.
                    return ((o["Manufacturer"] as string ?? "") + " " + (o["Model"] as string ?? "")).Trim();
                }
            }
            return null;
        }

        public void Export(string classKey, string file)
        {
            // /y lets reg.exe overwrite an existing file; a timeout or nonzero exit throws with
            // reg.exe's output.
            CommandResult r = DiagnosticEngine.RunCommand(NativeServerReach.System32("reg.exe"),
                "export \"HKLM\\" + classKey + "\" \"" + file + "\" /y", 30000);
            log("reg export: exit=" + r.ExitCode + "; " + (r.Output ?? "").Trim());
            if (r.TimedOut || r.ExitCode != 0) throw new IOException("reg export: " + (r.Output ?? "").Trim());
        }

        public void RemoveOverride(string classKey)
        {
            using (RegistryKey root = Machine())
            using (RegistryKey key = root.OpenSubKey(classKey, true))
            {
                if (key == null) throw new IOException(@"HKLM\" + classKey + " not found");
                // false makes an absent value no error; the read-back then confirms the value is
                // really gone.
                key.DeleteValue("NetworkAddress", false);
                if (key.GetValue("NetworkAddress") != null) throw new IOException("NetworkAddress still set");
            }
        }

        public void Restart(MacCard card)
        {
            string netsh = NativeServerReach.System32("netsh.exe");
            // Quotes are stripped from the card name because it sits inside a quoted netsh
            // argument.
            string name = "interface set interface name=\"" + card.Name.Replace("\"", "") + "\" admin=";
            CommandResult off = DiagnosticEngine.RunCommand(netsh, name + "disabled", 30000);
            log("netsh disable: exit=" + off.ExitCode + "; " + (off.Output ?? "").Trim());
            // A failed disable throws before any enable is tried.
            if (off.TimedOut || off.ExitCode != 0) throw new IOException("netsh disable: " + (off.Output ?? "").Trim());
            // Three seconds pass between disabling and enabling.
            System.Threading.Thread.Sleep(3000);
            // Enabling is tried twice: a card left disabled would cut this computer off.
            CommandResult on = null;
            // The loop runs once, and runs a second time only when the first attempt timed out or
            // exited nonzero.
            for (int i = 0; i < 2 && (on == null || on.TimedOut || on.ExitCode != 0); i++)
            {
                on = DiagnosticEngine.RunCommand(netsh, name + "enabled", 30000);
                log("netsh enable: exit=" + on.ExitCode + "; " + (on.Output ?? "").Trim());
            }
            // After two failed attempts, the last result's output goes into the exception.
            if (on.TimedOut || on.ExitCode != 0) throw new IOException("netsh enable: " + (on.Output ?? "").Trim());
        }

        public void Wait(int milliseconds) { System.Threading.Thread.Sleep(milliseconds); }

        public void Log(string text) { log(text); }
    }
}
