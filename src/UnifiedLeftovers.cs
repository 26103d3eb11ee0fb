/*
 * Removes three kinds of leftovers: Run autostart values and services whose command starts a
 * MilelixDesk-named program file that no longer exists, and installer work folders in TEMP older
 * than a day. Stale makes the decision for both registry kinds. Each area is tried independently,
 * and errors are collected into failures instead of stopping the run. The three counts and the
 * first failure make up the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>Removes traces left behind by old versions of the client.</summary>
    internal static class UnifiedLeftovers
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Removes autostart entries and services that start a client program file which no longer
        /// exists, and the installer work folders (MilelixDeskUpdate-*) of earlier runs left in TEMP.
        /// Each removed entry is logged with its command first.
        /// </summary>
        internal static MaintenanceResult CleanNative(Action<string> log)
        {
            var result = new MaintenanceResult();
            int runs = 0, services = 0, folders = 0;
            var failures = new List<string>();
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        // The Run key is opened writable so values can be deleted. A missing key
                        // is skipped, and an access error becomes one failure for that hive and
                        // view.
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var key = root.OpenSubKey(RunKey, true))
                        {
                            if (key == null) continue;
                            foreach (var name in key.GetValueNames())
                            {
                                var command = key.GetValue(name) as string;
                                if (!Stale(command)) continue;
                                log("Leftover autostart " + hive + "\\" + RunKey + " (" + view + ") " + name + " = " + command);
                                // throwOnMissingValue is false, so a value that vanished after
                                // GetValueNames is not an error.
                                key.DeleteValue(name, false);
                                runs++;
                            }
                        }
                    }
                    catch (Exception ex) { failures.Add("Run " + hive + " " + view + ": " + ex.GetBaseException().Message); }
                }
            try
            {
                // Services are read only from HKLM, and a missing Services key yields no names.
                using (var all = Registry.LocalMachine.OpenSubKey(NativeMilelixServiceSetup.ServicesKey))
                    foreach (var name in all == null ? new string[0] : all.GetSubKeyNames())
                    {
                        string command;
                        // A service subkey that cannot be opened gives a null command, which Stale
                        // rejects.
                        using (var service = all.OpenSubKey(name)) command = service == null ? null : service.GetValue("ImagePath") as string;
                        if (!Stale(command)) continue;
                        log("Leftover service " + name + " ImagePath = " + command);
                        // Deletion goes through sc.exe. A nonzero exit is recorded as a failure
                        // and the service is not counted.
                        var run = DiagnosticEngine.RunCommand(NativeServerReach.System32("sc.exe"), "delete \"" + name + "\"", 30000);
                        log("sc delete " + name + ": exit=" + run.ExitCode);
                        if (run.ExitCode == 0) services++; else failures.Add("service " + name + " (sc exit " + run.ExitCode + ")");
                    }
            }
            catch (Exception ex) { failures.Add("services: " + ex.GetBaseException().Message); }
            try
            {
                foreach (var folder in Directory.GetDirectories(Path.GetTempPath(), "MilelixDeskUpdate-*"))
                {
                    // Only folders last written more than a day ago are removed. For example, a
                    // folder written 20 hours ago is skipped.
                    if (Directory.GetLastWriteTime(folder) > DateTime.Now.AddDays(-1)) continue;
                    try { Directory.Delete(folder, true); folders++; log("Leftover installer folder removed: " + folder); }
                    catch (Exception ex) { failures.Add(folder + ": " + ex.GetBaseException().Message); }
                }
            }
            catch (Exception ex) { failures.Add("TEMP: " + ex.GetBaseException().Message); }
            // Failures are logged only here, after all three areas have run.
            foreach (var failure in failures) log("Leftover cleanup failed: " + failure);
            int removed = runs + services + folders;
            result.Success = failures.Count == 0;
            result.Changed = removed > 0;
            string done = removed == 0 ? "" : removed + " ردپای نسخه\u200Cهای قدیمی پاک شد (اجرای خودکار: " + runs + "، سرویس: " + services + "، پوشهٔ موقت نصب: " + folders + ")";
            // With failures, the message shows the removal counts when anything was removed, plus
            // only the first failure. For example, 2 removals and 1 failure give the counts, "؛ ",
            // and that failure's text.
            result.Message = failures.Count > 0
                ? (done.Length > 0 ? done + "؛ " : "") + "بررسی یا پاک کردن " + failures.Count + " مورد ممکن نشد: " + failures[0]
                : removed > 0 ? done + "." : "ردپایی از نسخه\u200Cهای قدیمی dalmeza\u200Cدسک پیدا نشد.";
            return result;
        }

        /// <summary>True when the command starts a client program file (MilelixDesk*.exe) that no longer exists.</summary>
        internal static bool Stale(string command)
        {
            // A null from ProgramOf (no command or no recognizable program path) means not stale.
            string program = NativeMilelixServiceSetup.ProgramOf(command);
            if (program == null) return false;
            string name;
            // A path with invalid characters makes GetFileName throw, and such a command is left
            // alone.
            try { name = Path.GetFileName(program); } catch (ArgumentException) { return false; }
            // Both conditions are needed: the file name must start with the app name
            // (case-insensitively) and the file must be missing. For example, a missing
            // MilelixDeskOld.exe is stale, while a missing OtherApp.exe is not.
            return name.StartsWith(UnifiedInstalled.AppName, StringComparison.OrdinalIgnoreCase) && !File.Exists(program);
        }
    }
}
