using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrilaVia
{
    /// Finds the installed application on this Windows machine: version, executable and what is broken.
    internal static class UnifiedInstalled
    {
        internal const string AppName = "MilelixDesk";
        internal const string ExecutableName = "MilelixDesk.exe";
        internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private static readonly Regex NameMatch = new Regex(@"\A" + AppName + @"(?:\s|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private sealed class Entry
        {
            internal string Name, Version, Source, Executable;
            internal bool Located;
        }

        internal static InstalledState DetectNative(Action<string> log)
        {
            var entries = new List<Entry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var uninstall = root.OpenSubKey(UninstallKey))
                        {
                            if (uninstall == null) continue;
                            foreach (var name in uninstall.GetSubKeyNames())
                                using (var key = uninstall.OpenSubKey(name))
                                {
                                    var display = key == null ? null : key.GetValue("DisplayName") as string;
                                    if (display == null || !NameMatch.IsMatch(display.Trim())) continue;
                                    var location = key.GetValue("InstallLocation") as string;
                                    var icon = key.GetValue("DisplayIcon") as string;
                                    var candidates = Candidates(location, icon).ToList();
                                    // Both registry views can show one key; the first sight counts.
                                    var id = hive + "|" + name + "|" + string.Join("|", candidates.ToArray());
                                    if (!seen.Add(id)) continue;
                                    var entry = new Entry
                                    {
                                        Name = display.Trim(),
                                        Version = (key.GetValue("DisplayVersion") as string ?? "").Trim(),
                                        Source = (hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU") + " " + (view == RegistryView.Registry64 ? "64" : "32") + @"-bit \" + UninstallKey + @"\" + name,
                                        Located = candidates.Count > 0,
                                        Executable = candidates.FirstOrDefault(File.Exists) ?? DefaultFolders().FirstOrDefault(File.Exists)
                                    };
                                    log("Installed entry: " + entry.Name + " " + entry.Version + " (" + entry.Source + "); program file: "
                                        + (entry.Executable ?? (entry.Located ? "missing (" + string.Join(", ", candidates.ToArray()) + ")" : "no location recorded")));
                                    entries.Add(entry);
                                }
                        }
                    }
                    catch (Exception ex) { log("Uninstall entries of " + hive + " " + view + " not read: " + ex.GetBaseException().Message); }
                }
            var state = new InstalledState { Installed = entries.Count > 0 };
            if (entries.Count == 0) { log("Installed: none"); return state; }
            // A copy whose program file exists wins, then the one with the highest readable version.
            var best = entries.OrderByDescending(e => e.Executable != null).ThenByDescending(e => VersionOf(e.Version)).First();
            state.Version = best.Version.Length == 0 ? null : best.Version;
            state.Executable = best.Executable;
            state.Source = best.Source;
            // Broken only when every entry names a program file that is gone.
            if (best.Executable == null && best.Located) state.Broken = best.Name;
            log("Installed: " + (state.Version ?? "version unknown") + "; exe=" + (state.Executable ?? "-") + "; source=" + state.Source + (state.Broken != null ? "; broken" : ""));
            return state;
        }

        private static IEnumerable<string> Candidates(string location, string icon)
        {
            if (!string.IsNullOrWhiteSpace(location))
            {
                string path = null;
                try { path = Path.Combine(location.Trim().Trim('"'), ExecutableName); } catch (ArgumentException) { }
                if (path != null) yield return path;
            }
            if (!string.IsNullOrWhiteSpace(icon))
            {
                // DisplayIcon is "path" or "path,index", possibly quoted.
                var text = icon.Trim();
                var comma = text.LastIndexOf(',');
                if (comma > 0 && text.Substring(comma + 1).Trim().TrimStart('-').All(char.IsDigit)) text = text.Substring(0, comma);
                text = text.Trim().Trim('"');
                if (text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) yield return text;
            }
        }

        /// <summary>The default install folders, for entries that record no location.</summary>
        private static IEnumerable<string> DefaultFolders()
        {
            foreach (var variable in new[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" })
            {
                var folder = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrWhiteSpace(folder)) yield return Path.Combine(folder, AppName, ExecutableName);
            }
        }

        private static Version VersionOf(string text)
        {
            try { return UnifiedUpdate.ParseVersion(text); }
            catch (InvalidDataException) { return new Version(0, 0); }
        }
    }
}
