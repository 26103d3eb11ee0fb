/*
 * Makes sure Windows Firewall has allow rules for the client's program file (outbound and inbound,
 * only when the file is found) and for the service's outbound TCP and UDP ports. Any rule that
 * netsh does not list with the expected text is re-added. The port lists come from parsing the
 * readable PortRule text in Ports and List. Each rule is handled on its own, so one failure does
 * not stop the others. The message reports failures first, then additions, then that everything
 * was already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>Makes sure Windows Firewall lets the client through.</summary>
    internal static class UnifiedFirewall
    {
        internal const string RulePrefix = "MilelixDesk (PrilaVia) ";

        /// <summary>
        /// Allow rules for the client's program file (outbound and inbound) and for the service's
        /// outbound TCP and UDP ports (MilelixServers.PortRule). A rule that is missing, or whose
        /// program or ports differ, is (re)written with netsh.
        /// </summary>
        internal static MaintenanceResult EnsureNative(Action<string> log)
        {
            var result = new MaintenanceResult();
            // A null path drops the two program rules, but the port rules are still checked and
            // the message says so.
            string exe = new NativeMilelixServiceSetup(log).FindExecutable(true);
            string tcp, udp;
            Ports(MilelixServers.PortRule, out tcp, out udp);
            // Each rule: name, netsh arguments, text its netsh listing must contain.
            var rules = new List<string[]>();
            if (exe != null)
            {
                rules.Add(new[] { RulePrefix + "program out", "dir=out action=allow program=\"" + exe + "\"", exe });
                rules.Add(new[] { RulePrefix + "program in", "dir=in action=allow program=\"" + exe + "\"", exe });
            }
            rules.Add(new[] { RulePrefix + "TCP out", "dir=out action=allow protocol=TCP remoteport=" + tcp, tcp });
            rules.Add(new[] { RulePrefix + "UDP out", "dir=out action=allow protocol=UDP remoteport=" + udp, udp });
            int added = 0;
            var failures = new List<string>();
            string firstError = null;
            foreach (var rule in rules)
            {
                // expected is the program path or port list. Presence is a case-insensitive
                // substring match against the verbose listing.
                string name = rule[0], expected = rule[2];
                try
                {
                    string netsh = NativeServerReach.System32("netsh.exe");
                    var show = DiagnosticEngine.RunCommand(netsh, "advfirewall firewall show rule name=\"" + name + "\" verbose", 30000);
                    // Any nonzero exit from the show command is taken as the rule not existing, so
                    // the code goes straight to adding it.
                    if (show.ExitCode == 0 && (show.Output ?? "").IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log("Firewall rule present: " + name);
                        continue;
                    }
                    // A rule that exists but lacks the expected text is deleted first, so the add
                    // below does not create a second rule with the same name. The delete's exit
                    // code is only logged.
                    if (show.ExitCode == 0) log("Firewall rule " + name + " differs; rewritten: delete exit=" + DiagnosticEngine.RunCommand(netsh, "advfirewall firewall delete rule name=\"" + name + "\"", 30000).ExitCode);
                    var add = DiagnosticEngine.RunCommand(netsh, "advfirewall firewall add rule name=\"" + name + "\" " + rule[1] + " enable=yes profile=any", 30000);
                    log("Firewall rule add " + name + ": exit=" + add.ExitCode);
                    // A timed-out or refused add counts as a failure. Only the first error text is
                    // kept for the message.
                    if (add.TimedOut || add.ExitCode != 0) { failures.Add(name); if (firstError == null) firstError = "netsh exit " + add.ExitCode; }
                    else added++;
                }
                catch (Exception ex)
                {
                    log("Firewall rule " + name + " failed: " + ex.GetBaseException().Message);
                    failures.Add(name);
                    if (firstError == null) firstError = ex.GetBaseException().Message;
                }
            }
            // Appended to every message variant, so a missing program file is reported even when
            // all port rules succeeded.
            string missing = exe == null ? " فایل برنامهٔ dalmeza\u200Cدسک پیدا نشد و فقط قاعده\u200Cهای درگاه بررسی شد." : "";
            result.Success = failures.Count == 0;
            result.Changed = added > 0;
            // The message follows a fixed priority: any failure wins, then the count of added
            // rules, then the all-present text.
            result.Message = failures.Count > 0
                ? "افزودن " + failures.Count + " قاعدهٔ فایروال ویندوز ممکن نشد: " + string.Join("، ", failures) + " (" + firstError + ")." + missing
                : added > 0 ? added + " قاعدهٔ اجازه در فایروال ویندوز افزوده شد (برنامهٔ dalmeza\u200Cدسک و " + MilelixServers.PortRule + ")." + missing
                : "قاعده\u200Cهای اجازهٔ فایروال ویندوز برای dalmeza\u200Cدسک و درگاه\u200Cهای سرورها برقرار است." + missing;
            return result;
        }

        /// <summary>
        /// The TCP and UDP port lists of a port rule text ("TCP a تا b، c ... و درگاه‌های UDP d، e"),
        /// in netsh form ("a-b,c").
        /// </summary>
        internal static void Ports(string rule, out string tcp, out string udp)
        {
            // Everything before the first "UDP" is the TCP part. With no "UDP" in the text, the
            // whole text is TCP and udp stays empty.
            int split = rule.IndexOf("UDP", StringComparison.Ordinal);
            tcp = List(split < 0 ? rule : rule.Substring(0, split));
            udp = split < 0 ? "" : List(rule.Substring(split));
        }

        static string List(string text)
        {
            // Each number, optionally followed by "تا" and a second number, becomes one entry. For
            // example, "TCP 5000 تا 5010، 443" yields "5000-5010,443".
            return string.Join(",", Regex.Matches(text, @"(\d+)(?:\s*تا\s*(\d+))?").Cast<Match>()
                .Select(m => m.Groups[2].Success ? m.Groups[1].Value + "-" + m.Groups[2].Value : m.Groups[1].Value));
        }
    }
}
