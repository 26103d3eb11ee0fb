using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PrilaVia
{
    /// <summary>Finds and checks the installed client's program file for the service setup.</summary>
    internal sealed class NativeMilelixServiceSetup
    {
        /// <summary>The name of the client's Windows service.</summary>
        internal const string ServiceName = "MilelixDesk";
        /// <summary>Where Windows registers its services (each under its name).</summary>
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        private readonly Action<string> log;

        internal NativeMilelixServiceSetup(Action<string> log)
        {
            this.log = log;
        }

        /// <summary>
        /// The installed client's program file, or null when none is found: the install folders of
        /// the Uninstall registry first, then the Program Files folders. An elevated caller skips the
        /// per-user registrations (its HKCU may be another account's, and only a machine-wide copy
        /// runs a service).
        /// </summary>
        internal string FindExecutable(bool elevated)
        {
            var candidates = new List<string>();
            try
            {
                foreach (var app in DiagnosticEngine.FindInstalledApplicationsStrict())
                {
                    string hive = app.RegistryHive ?? "";
                    if (elevated && (hive.Equals("HKCU", StringComparison.OrdinalIgnoreCase) || hive.IndexOf("CurrentUser", StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    string folder = (app.InstallLocation ?? "").Trim().Trim('"');
                    if (folder.Length > 0) candidates.Add(Path.Combine(folder, UnifiedInstalled.ExecutableName));
                }
            }
            catch (Exception ex) { log("Uninstall registry not read: " + ex.GetBaseException().Message); }
            foreach (var folder in UnifiedInstalled.DefaultFolders()) candidates.Add(Path.Combine(folder, UnifiedInstalled.ExecutableName));
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in candidates)
            {
                if (!seen.Add(path)) continue;
                if (ProductFile(path)) { log("Client program file: " + path); return path; }
            }
            log("Client program file not found (" + seen.Count + " places checked).");
            return null;
        }

        /// <summary>True when the path is a program file of the client: its name and its product name.</summary>
        internal static bool ProductFile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
                if (!string.Equals(Path.GetFileName(path), UnifiedInstalled.ExecutableName, StringComparison.OrdinalIgnoreCase)) return false;
                string product = (FileVersionInfo.GetVersionInfo(path).ProductName ?? "").Replace(" ", "");
                return product.IndexOf(UnifiedInstalled.AppName, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The program file of a command line as services and Run keys store it: a quoted path, or
        /// an unquoted path up to ".exe". Null when there is none.
        /// </summary>
        internal static string ProgramOf(string command)
        {
            string arguments;
            string text = Environment.ExpandEnvironmentVariables((command ?? "").Trim());
            string program = MilelixCleanInstall.ProgramOf(text, out arguments);
            return program != null && (text.StartsWith("\"", StringComparison.Ordinal) || program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) ? program : null;
        }
    }
}
