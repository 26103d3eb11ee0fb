/*
 * Trims the working set of each process it can reach through psapi's EmptyWorkingSet and adds up
 * how much each one's WorkingSet64 dropped. It then sets AboveNormal priority on every running
 * process named after UnifiedInstalled.ExecutableName. A failure on one process is counted instead
 * of thrown, and the text of the first memory error is kept. Both tallies become one Persian line.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace PrilaVia
{
    /// <summary>
    /// The "free RAM and set CPU priority" tool: trims working sets and raises the app's
    /// priority, returning one Persian line about what was done.
    /// </summary>
    internal static class UnifiedPerformance
    {
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EmptyWorkingSet(IntPtr process);

        internal static string Run()
        {
            int trimmed = 0, refused = 0, raised = 0, notRaised = 0;
            long freed = 0;
            string firstError = null;
            foreach (var process in Process.GetProcesses())
                using (process)
                {
                    try
                    {
                        long before = process.WorkingSet64;
                        // A false return becomes a Win32Exception built from the last error, so
                        // the catch below counts it with the other failures.
                        if (!EmptyWorkingSet(process.Handle)) throw new Win32Exception(Marshal.GetLastWin32Error());
                        // WorkingSet64 keeps its first read until Refresh, so without this call
                        // before equals after and freed stays 0.
                        process.Refresh();
                        // Growth is clamped: 50 MB before and 52 MB after adds 0, not −2 MB.
                        freed += Math.Max(0, before - process.WorkingSet64);
                        trimmed++;
                    }
                    catch (Exception ex)
                    {
                        refused++;
                        if (firstError == null) firstError = ex is DllNotFoundException || ex is EntryPointNotFoundException
                            ? "psapi.dll / EmptyWorkingSet در دسترس نیست" : ex.GetBaseException().Message;
                    }
                }
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(UnifiedInstalled.ExecutableName)))
                using (process)
                {
                    try { process.PriorityClass = ProcessPriorityClass.AboveNormal; raised++; }
                    catch (Exception) { notRaised++; }
                }
            // Integer division floors to whole megabytes, so 3,000,000 bytes shows as 2.
            string memory = trimmed > 0
                ? "حافظهٔ " + trimmed + " فرایند آزاد شد (حدود " + freed / (1024 * 1024) + " مگابایت)" + (refused > 0 ? "، " + refused + " فرایند اجازه نداد" : "")
                : "آزادسازی حافظه برای هیچ\u200Cیک از " + refused + " فرایند ممکن نشد (" + firstError + ")";
            // No matching process at all means the app was not running.
            string priority = raised + notRaised == 0
                ? "dalmeza\u200Cدسک در حال اجرا نبود و اولویت CPU تغییری نکرد."
                : "اولویت CPU " + raised + " فرایند dalmeza\u200Cدسک «بالاتر از معمول» شد" + (notRaised > 0 ? " و " + notRaised + " فرایند اجازه نداد" : "") + ".";
            return memory + "؛ " + priority;
        }
    }
}
