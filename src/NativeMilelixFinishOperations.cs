using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PrilaVia
{
    /// <summary>The production operations of the finish step on this computer.</summary>
    internal sealed class NativeMilelixFinishOperations : IMilelixFinishOperations
    {
        private readonly bool elevated;

        internal NativeMilelixFinishOperations(bool elevated)
        {
            this.elevated = elevated;
        }

        public IMilelixServiceRepair Service(MaintenanceResult record)
        {
            return new NativeMilelixServiceRepair(record);
        }

        public int RunElevatedHelper(MaintenanceResult record)
        {
            string log = Path.Combine(Path.GetTempPath(), "milelix-finish-" + Guid.NewGuid().ToString("N") + ".txt");
            var info = new ProcessStartInfo(Assembly.GetEntryAssembly().Location,
                MilelixFinishStep.HelperFlag + " " + MilelixFinishStep.LogFlag + "\"" + log + "\" " + UnifiedDirect.Argument(UnifiedDirect.Enabled))
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            try
            {
                using (var helper = Process.Start(info))
                {
                    if (!helper.WaitForExit(180000)) { record.Log("Elevated service helper did not finish in 3 minutes."); return -1; }
                    return helper.ExitCode;
                }
            }
            finally
            {
                if (File.Exists(log))
                {
                    foreach (var line in File.ReadAllLines(log)) record.Log("Helper | " + line);
                    try { File.Delete(log); } catch (Exception) { }
                }
            }
        }

        /// <summary>True when a copy of the client runs in this process's session (the service's own copies run in session 0).</summary>
        public bool ClientRunning(string executable)
        {
            int session = Process.GetCurrentProcess().SessionId;
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
                using (process)
                    if (process.SessionId == session) return true;
            return false;
        }

        /// <summary>
        /// An elevated tool starts the client through the shell, so it runs with the user's ordinary
        /// rights rather than the tool's elevated token.
        /// </summary>
        public void StartClient(string executable)
        {
            var info = elevated
                ? new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + executable + "\"")
                : new ProcessStartInfo(executable);
            info.UseShellExecute = false;
            info.WorkingDirectory = Path.GetDirectoryName(executable);
            using (Process.Start(info)) { }
        }
    }
}
