/*
 * Gathers local filtering facts into one LocalFilterFacts. Security products, HTTPS probes and the
 * WFP provider list start as long-running tasks, while services, processes, VPN adapters and proxy
 * text are read on the calling thread in the meantime. Each task is then awaited against one
 * 18-second budget counted from the start, so later waits get only the time earlier ones left. A
 * task that has not finished or has faulted leaves its fields as the new LocalFilterFacts had
 * them, and for WFP the note becomes "timed out". WFP providers come from a netsh state dump
 * written to a temporary XML file that is parsed and then deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace PrilaVia
{
    // Collects the local filter facts: security products, WFP providers,
    // VPN / proxy services, programs and adapters, the proxy and HTTPS reach.
    // WMI / netsh and the probes run inside tasks joined by an 18s watchdog.
    internal static class NativeLocalFilter
    {
        /// <summary>
        /// The netsh wait limit of 15000 ms sits inside the 18000 ms overall budget, so the WFP
        /// task normally ends before Collect stops waiting for it.
        /// </summary>
        internal const int WfpTimeoutMs = 15000;

        internal static LocalFilterFacts Collect(Action<string> log)
        {
            var watch = Stopwatch.StartNew();
            var result = new LocalFilterFacts();

            var securityTask = Task.Factory.StartNew(
                delegate { return NativeServerReach.SecurityProducts(log); }, TaskCreationOptions.LongRunning);
            var wfpTask = Task.Factory.StartNew(
                delegate { return Wfp(log); }, TaskCreationOptions.LongRunning);
            var probeTask = Task.Factory.StartNew(
                delegate
                {
                    return NativeServerReach.ProbeAll(MilelixLocalFilter.HttpsTargets.Select(delegate(string target)
                    {
                        // host:port with the port after the final colon.
                        var index = target.LastIndexOf(':');
                        // The split is at the last colon, so "a.b:443" gives Host "a.b" and Port
                        // 443, and a host with its own colons such as "[::1]:443" keeps them.
                        return new ReachEndpoint
                        {
                            Host = target.Substring(0, index),
                            Port = int.Parse(target.Substring(index + 1), CultureInfo.InvariantCulture),
                            Source = "https",
                        };
                    }).ToList());
                }, TaskCreationOptions.LongRunning);

            result.VpnProxyServices = Services(log);
            result.VpnProxyPrograms = Programs(log);
            bool hostValid;
            string hostError;
            result.VpnAdapters = NativeServerReach.VpnAdapters(null, out hostValid, out hostError);
            result.Proxy = NativeServerReach.ProxyText();

            Func<Task, bool> waitWithinBudget = delegate(Task workerTask)
            {
                // The time is measured from the stopwatch, not per wait. If the security wait
                // returns at 5000 ms, the probe wait gets 13000 ms. Once 18000 ms have passed,
                // Wait(0) only checks whether the task is already done.
                var remaining = Math.Max(0, 18000 - (int)watch.ElapsedMilliseconds);
                // Wait throws for a faulted or cancelled task. Catching that makes it read the
                // same as not finished.
                try { return workerTask.Wait(remaining); } catch (Exception) { return false; }
            };
            // Result is read only after a completed run, so it never blocks past the budget or
            // rethrows a task's error.
            if (waitWithinBudget(securityTask) && securityTask.Status == TaskStatus.RanToCompletion)
                result.SecurityProducts = securityTask.Result;

            if (waitWithinBudget(probeTask) && probeTask.Status == TaskStatus.RanToCompletion)
                result.Https = probeTask.Result;

            if (waitWithinBudget(wfpTask) && wfpTask.Status == TaskStatus.RanToCompletion)
            {
                result.WfpRead = wfpTask.Result.WfpRead;
                result.WfpProviders = wfpTask.Result.WfpProviders;
                result.WfpNote = wfpTask.Result.WfpNote;
            }
            else { result.WfpNote = "timed out"; }

            // Ms includes the main-thread reads and all waits.
            result.Ms = watch.ElapsedMilliseconds;
            log("LocalFilter: security=" + result.SecurityProducts.Count + " wfp=" + result.WfpProviders.Count +
                " services=" + result.VpnProxyServices.Count + " programs=" + result.VpnProxyPrograms.Count +
                " adapters=" + result.VpnAdapters.Count + " https_ok=" + result.Https.Count(delegate(ReachProbe p) { return p.Ok; }) +
                " ms=" + result.Ms);
            return result;
        }

        private static LocalFilterFacts Wfp(Action<string> log)
        {
            var result = new LocalFilterFacts();
            // The GUID gives each run its own file, so concurrent runs do not overwrite each
            // other's dump.
            var file = Path.Combine(Path.GetTempPath(), "milelix-wfp-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                var wfpRun = NativeServerReach.RunPartial(NativeServerReach.System32("netsh.exe"), "wfp show state file=\"" + file + "\"", WfpTimeoutMs);
                if (wfpRun.TimedOut) { result.WfpNote = "netsh timed out"; return result; }
                // A missing file means netsh produced no dump. The exit code is kept in the note
                // for support.
                if (!File.Exists(file)) { result.WfpNote = "netsh wrote no file (exit " + wfpRun.ExitCode.ToString(CultureInfo.InvariantCulture) + ")"; return result; }
                // The reader detects the file's encoding from its byte order mark.
                using (var reader = new StreamReader(file, true))
                    result.WfpProviders = MilelixLocalFilter.ThirdPartyProviders(reader);
                result.WfpRead = true;
            }
            catch (Exception ex) { result.WfpNote = ex.GetBaseException().Message; log("LocalFilter: wfp " + result.WfpNote); }
            finally
            {
                // Cleanup runs on every path, including early returns. A failed delete is ignored
                // so that it cannot replace the result.
                try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { }
            }
            return result;
        }

        private static List<string> Services(Action<string> log)
        {
            var names = new List<string>();
            try
            {
                // Only running services are listed, and the WMI query gives up after 8 seconds.
                using (var searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT Name, DisplayName FROM Win32_Service WHERE State = 'Running'"))
                {
                    searcher.Options.Timeout = TimeSpan.FromSeconds(8);
                    using (var running = searcher.Get())
                    foreach (ManagementObject item in running)
                        using (item)
                        {
                            var serviceName = Convert.ToString(item["Name"], CultureInfo.InvariantCulture);
                            var displayName = Convert.ToString(item["DisplayName"], CultureInfo.InvariantCulture);
                            // Each entry is stored as "DisplayName [Name]".
                            if (MilelixLocalFilter.VpnProxyName(serviceName, displayName))
                                names.Add(displayName + " [" + serviceName + "]");
                        }
                }
            }
            catch (Exception ex) { log("LocalFilter: services " + ex.GetBaseException().Message); }
            // Case-insensitive de-duplication; the order of the WMI results is kept.
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static List<string> Programs(Action<string> log)
        {
            var names = new List<string>();
            try
            {
                foreach (var process in Process.GetProcesses())
                    using (process)
                    {
                        // A process can exit during enumeration, and reading its name then throws.
                        // That process is skipped without losing the rest.
                        try
                        {
                            // Processes have no display name, so only the process name is matched.
                            if (MilelixLocalFilter.VpnProxyName(process.ProcessName, ""))
                                names.Add(process.ProcessName + ".exe");
                        }
                        catch (Exception) { }
                    }
            }
            catch (Exception ex) { log("LocalFilter: processes " + ex.GetBaseException().Message); }
            // Names are de-duplicated and sorted case-insensitively, so repeated runs list them in
            // the same order.
            return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(delegate(string name) { return name; }, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
