using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace PrilaVia
{
    /// Finds and closes the MilelixDesk processes of the given installations on this machine.
    internal sealed class NativeMilelixProcessOperations
    {
        readonly List<MilelixInstallationInfo> installations;
        readonly Action<string> log;

        internal NativeMilelixProcessOperations(List<MilelixInstallationInfo> installations, Action<string> log)
        {
            this.installations = installations;
            this.log = log;
        }

        /// Every running process named MilelixDesk or started from an installation's folder, in
        /// any session.
        internal List<RunningMilelixProcess> Find()
        {
            List<string> roots = MilelixCleanInstall.RemovalRoots(installations);
            List<RunningMilelixProcess> found = new List<RunningMilelixProcess>();
            int self = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        if (process.Id == self) continue;
                        string path = ImagePath(process.Id);
                        bool named = process.ProcessName.StartsWith(UnifiedInstalled.AppName, StringComparison.OrdinalIgnoreCase);
                        if (named || (path != null && roots.Exists(r => MilelixCleanInstall.Under(path, r))))
                        {
                            found.Add(new RunningMilelixProcess { Id = process.Id, Name = process.ProcessName, Path = path });
                        }
                    }
                    // A process that ended while being looked at is no longer running.
                    catch (InvalidOperationException) { }
                }
            }
            return found;
        }

        /// Asks each process to close, then ends the ones still running; processes of other
        /// sessions have no window here and are ended directly.
        internal void Close(List<RunningMilelixProcess> processes)
        {
            foreach (RunningMilelixProcess item in processes)
            {
                try
                {
                    using (Process process = Process.GetProcessById(item.Id))
                    {
                        if (process.CloseMainWindow() && process.WaitForExit(3000)) { log("Closed " + item.Name + " (" + item.Id + ")"); continue; }
                        process.Kill();
                        process.WaitForExit(10000);
                        log("Ended " + item.Name + " (" + item.Id + ")" + (item.Path == null ? "" : " " + item.Path));
                    }
                }
                // GetProcessById throws ArgumentException once the process is gone.
                catch (ArgumentException) { }
                catch (Exception ex) { log("Could not end " + item.Name + " (" + item.Id + "): " + ex.GetBaseException().Message); }
            }
        }

        /// The program file of a process through a query handle, which also works for other
        /// sessions and the other bitness; null when it cannot be read.
        static string ImagePath(int id)
        {
            try
            {
                IntPtr handle = OpenProcess(0x1000, false, id);
                if (handle == IntPtr.Zero) return null;
                try
                {
                    StringBuilder buffer = new StringBuilder(1024);
                    int size = buffer.Capacity;
                    return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
                }
                finally { CloseHandle(handle); }
            }
            catch (Exception) { return null; }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int access, bool inherit, int id);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);
    }
}
