/*
 * Carries out the service repair on this machine. Read reports the service's registry entry, start
 * type, status and the client program file. Install, SetAutomatic and Start change the service
 * through the client's own --install-service switch, sc.exe and the service manager. Every step
 * logs into the MaintenanceResult passed in, and Install also saves the switch's output in that
 * result's folder when one exists. Across Read calls, the client file lookup is cached in found
 * and looked.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>The production service-repair steps, recording what they do in a MaintenanceResult.</summary>
    internal sealed class NativeMilelixServiceRepair : IMilelixServiceRepair
    {
        private const string ServiceKey = NativeMilelixServiceSetup.ServicesKey + @"\" + NativeMilelixServiceSetup.ServiceName;
        private readonly MaintenanceResult result;
        private string found;
        /// <summary>
        /// looked stays true after the first search even when found is null, so a failed search is
        /// not repeated.
        /// </summary>
        private bool looked;

        internal NativeMilelixServiceRepair(MaintenanceResult result)
        {
            this.result = result;
        }

        /// <summary>
        /// The service registration (program file, start type) from the registry, its status from the
        /// service manager, and the client's program file: the service's own when it is one, else
        /// the installed copy (looked up once).
        /// </summary>
        public MilelixServiceState Read()
        {
            var state = new MilelixServiceState();
            using (var key = Registry.LocalMachine.OpenSubKey(ServiceKey))
            {
                if (key != null)
                {
                    state.Exists = true;
                    state.ServiceProgram = NativeMilelixServiceSetup.ProgramOf(key.GetValue("ImagePath") as string);
                    var start = key.GetValue("Start");
                    // A Start value of 2 means automatic start; a missing or non-integer value
                    // reads as not automatic.
                    state.Automatic = start is int && (int)start == 2;
                }
            }
            // The service manager is asked only when the registry entry exists, because
            // ServiceController throws on Status for an unknown service.
            if (state.Exists)
            {
                using (var service = new ServiceController(NativeMilelixServiceSetup.ServiceName))
                {
                    state.Status = service.Status.ToString();
                    state.Running = service.Status == ServiceControllerStatus.Running;
                }
            }
            // The registered program is used when it is a client file; otherwise the elevated
            // search in FindExecutable supplies the file, and that result may be null.
            if (NativeMilelixServiceSetup.ProductFile(state.ServiceProgram)) state.Executable = state.ServiceProgram;
            else
            {
                if (!looked) { found = new NativeMilelixServiceSetup(Log).FindExecutable(true); looked = true; }
                state.Executable = found;
            }
            return state;
        }

        public void Install(string executable)
        {
            if (!NativeMilelixServiceSetup.ProductFile(executable)) throw new InvalidOperationException("not a MilelixDesk program file: " + executable);
            // The exit code and any timeout are only logged. The polling below waits at most 40 ×
            // 500 ms = 20 seconds and returns quietly if the key never appears.
            var run = DiagnosticEngine.RunCommand(executable, "--install-service", 120000);
            Log("--install-service: exit=" + run.ExitCode + (run.TimedOut ? " (timed out)" : ""));
            string output = (run.Output ?? "").Trim();
            // With no result folder, longer output is cut to its first 300 characters plus an
            // ellipsis before logging; for example, a 1000-character output logs 300 characters.
            if (result.Folder != null) File.WriteAllText(Path.Combine(result.Folder, "install-service.txt"), output);
            else if (output.Length > 0) Log("--install-service output: " + (output.Length > 300 ? output.Substring(0, 300) + "…" : output));
            // The client registers the service from a child process; give it a moment to appear.
            for (int i = 0; i < 40 && !Registered(); i++) Thread.Sleep(500);
        }

        static bool Registered()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServiceKey)) return key != null;
        }

        public void SetAutomatic()
        {
            // sc.exe needs the space after "start="; a timeout or nonzero exit throws with the
            // tool's output.
            var run = DiagnosticEngine.RunCommand(NativeServerReach.System32("sc.exe"), "config " + NativeMilelixServiceSetup.ServiceName + " start= auto", 30000);
            Log("sc config start= auto: exit=" + run.ExitCode);
            if (run.TimedOut || run.ExitCode != 0) throw new InvalidOperationException("sc config exit " + run.ExitCode + ": " + (run.Output ?? "").Trim());
        }

        public void Start()
        {
            using (var service = new ServiceController(NativeMilelixServiceSetup.ServiceName))
            {
                // Start is skipped when the service is already running or starting, since calling
                // it then throws. WaitForStatus throws a timeout after 30 seconds.
                if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending) service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                Log("Service started.");
            }
        }

        public void Log(string text)
        {
            result.Log(text);
        }
    }
}
