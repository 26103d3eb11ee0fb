using System;
using System.Collections.Generic;

namespace PrilaVia
{
    // The diagnostic scan of this PC, plus the command runner and install lookups the other steps share.
    internal sealed class DiagnosticEngine
    {
        /// <summary>
        /// Repairs made earlier in this pass, announced to the next scan; null when none. The
        /// unified flow sets it before Scan and clears it afterwards.
        /// </summary>
        internal static List<string> RepairsBeforeScan;

        /// <summary>
        /// Runs every check; progress gets the percent (0..100), a status line and the finished
        /// row (null while a check is still running).
        /// </summary>
        internal DiagnosticRun Run(Action<int, string, DiagnosticResult> progress)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs a program hidden, waits at most timeoutMs and returns its exit code and output.
        /// </summary>
        internal static CommandResult RunCommand(string file, string args, int timeoutMs)
        {
            var info = new System.Diagnostics.ProcessStartInfo(file, args ?? "")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            var output = new System.Text.StringBuilder();
            using (var process = new System.Diagnostics.Process { StartInfo = info })
            {
                System.Diagnostics.DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.OutputDataReceived += collect;
                process.ErrorDataReceived += collect;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(timeoutMs))
                {
                    // A command that hangs is ended, so the caller's step does not hang with it.
                    try { process.Kill(); } catch (Exception) { }
                    process.WaitForExit(2000);
                    lock (output) return new CommandResult { ExitCode = -1, Output = output.ToString(), TimedOut = true };
                }
                // The parameterless wait lets the asynchronous readers reach the end of the output.
                process.WaitForExit();
                lock (output) return new CommandResult { ExitCode = process.ExitCode, Output = output.ToString() };
            }
        }

        /// <summary>
        /// The installed copies of the app from the uninstall registry, matched strictly.
        /// </summary>
        internal static List<MilelixInstallationInfo> FindInstalledApplicationsStrict()
        {
            var found = new List<MilelixInstallationInfo>();
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
            {
                foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
                {
                    using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                    using (var list = root.OpenSubKey(uninstall))
                    {
                        if (list == null) continue;
                        foreach (string name in list.GetSubKeyNames())
                        {
                            using (var entry = list.OpenSubKey(name))
                            {
                                string display = entry == null ? null : entry.GetValue("DisplayName") as string;
                                // Strict: the app's own name, optionally followed by a version or an
                                // architecture, never a name that merely contains it.
                                if (display == null || !System.Text.RegularExpressions.Regex.IsMatch(display.Trim(),
                                    @"\AMilelixDesk(?:\s+v?\d+(?:\.\d+){0,3})?(?:\s*\((?:x64|x86|64-bit|32-bit)\))?\z",
                                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
                                string version = entry.GetValue("DisplayVersion") as string;
                                string hiveName = hive == Microsoft.Win32.RegistryHive.LocalMachine ? "HKLM" : "HKCU";
                                // The two views of one key (HKCU, or a 32-bit Windows) are the same entry.
                                if (found.Exists(i => i.RegistryHive == hiveName && string.Equals(i.RegistryKeyName, name, StringComparison.OrdinalIgnoreCase))) continue;
                                Guid code;
                                found.Add(new MilelixInstallationInfo
                                {
                                    DisplayText = display.Trim() + (string.IsNullOrWhiteSpace(version) ? "" : " " + version.Trim()),
                                    DisplayVersion = version,
                                    ParsedVersion = MilelixInstallationInfo.ParseVersion(version),
                                    ProductCode = Guid.TryParseExact(name, "B", out code) ? code.ToString("B").ToUpperInvariant() : null,
                                    RegistryKeyName = name,
                                    UninstallString = entry.GetValue("UninstallString") as string,
                                    QuietUninstallString = entry.GetValue("QuietUninstallString") as string,
                                    InstallLocation = entry.GetValue("InstallLocation") as string,
                                    RegistryHive = hiveName,
                                    RegistryView = view == Microsoft.Win32.RegistryView.Registry64 ? "64" : "32"
                                });
                            }
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Reinstall plan from the site's download link, used when the version server is not reachable.
        /// </summary>
        internal static MilelixUpdatePlan CreateManualReinstallPlan(bool fromSite)
        {
            bool x64 = UnifiedUpdate.TargetX64 ?? Environment.Is64BitOperatingSystem;
            bool multiUser = UnifiedUpdate.RequireServerEdition;
            string link = UnifiedSiteUpdate.Link(x64, multiUser);
            if (link == null) throw new InvalidOperationException("سایت درسان برای ویندوز ۳۲ بیتی چندکاربره فایل نصبی منتشر نکرده است.");
            // From the site, the link's redirect names the newest release; its version becomes the
            // floor the downloaded package is held to. Otherwise the link's package is taken as it is.
            SiteRelease site = fromSite ? UnifiedSiteUpdate.Discover(new InstallerHttpTransport(15000).OpenWithoutRedirect, x64, multiUser) : null;
            string url = site != null && !string.IsNullOrWhiteSpace(site.Url) ? site.Url : link;
            var plan = new MilelixUpdatePlan
            {
                InstallerUrl = url,
                InstallerFileName = System.IO.Path.GetFileName(new Uri(url).AbsolutePath),
                MinimumVersion = site == null ? null : MilelixInstallationInfo.ParseVersion(site.Version),
                ArchitectureLabel = (x64 ? "x86_64" : "x86") + (multiUser ? " server" : ""),
                RequireAuthenticodeSignature = true,
                SiteRelease = site != null
            };
            return plan.AddInstalled();
        }
    }
}
