using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// Finds the installed application on this Windows machine: version, executable and what is broken.
    internal static class UnifiedInstalled
    {
        internal const string AppName = "MilelixDesk";
        internal const string ExecutableName = AppName + ".exe";
        internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        // Strict: the app's own name, optionally followed by a version or an architecture, never
        // a name that merely contains it.
        private static readonly Regex NameRule = new Regex(@"\A" + AppName + @"(?:\s+v?\d+(?:\.\d+){0,3})?(?:\s*\((?:x64|x86|64-bit|32-bit)\))?\z",
            RegexOptions.IgnoreCase);

        /// <summary>Whether an Uninstall entry's DisplayName names the app.</summary>
        internal static bool IsAppName(string displayName)
        {
            return displayName != null && NameRule.IsMatch(displayName.Trim());
        }

        private sealed class Entry
        {
            internal string Name, Version, Source, Executable;
            internal bool Located;
        }

        internal static InstalledState DetectNative(Action<string> log)
        {
            var entries = new List<Entry>();
            // The entries the install and removal steps read, matched by the same name rule.
            List<MilelixInstallationInfo> found;
            try { found = DiagnosticEngine.FindInstalledApplicationsStrict(); }
            catch (Exception ex) { log("Uninstall entries not read: " + ex.GetBaseException().Message); found = new List<MilelixInstallationInfo>(); }
            foreach (var app in found)
            {
                var candidates = Candidates(app.InstallLocation, app.DisplayIcon).ToList();
                var entry = new Entry
                {
                    Name = app.DisplayName,
                    Version = (app.DisplayVersion ?? "").Trim(),
                    Source = app.RegistryHive + " " + app.RegistryView + @"-bit \" + UninstallKey + @"\" + app.RegistryKeyName,
                    Located = candidates.Count > 0,
                    Executable = candidates.FirstOrDefault(File.Exists) ?? DefaultFolders().Select(f => Path.Combine(f, ExecutableName)).FirstOrDefault(File.Exists)
                };
                log("Installed entry: " + entry.Name + " " + entry.Version + " (" + entry.Source + "); program file: "
                    + (entry.Executable ?? (entry.Located ? "missing (" + string.Join(", ", candidates.ToArray()) + ")" : "no location recorded")));
                entries.Add(entry);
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

        /// <summary>The app's default install folders under the Program Files folders of both architectures.</summary>
        internal static IEnumerable<string> DefaultFolders()
        {
            foreach (var variable in new[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" })
            {
                var folder = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrWhiteSpace(folder)) yield return Path.Combine(folder, AppName);
            }
        }

        private static Version VersionOf(string text)
        {
            try { return UnifiedUpdate.ParseVersion(text); }
            catch (InvalidDataException) { return new Version(0, 0); }
        }
    }
}
