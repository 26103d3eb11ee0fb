using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace PrilaVia
{
    /// Stops the MilelixDesk services under the given roots for the install and puts their state back when disposed.
    internal sealed class MilelixDataServicePause : IDisposable
    {
        readonly List<string> roots;
        readonly Action<string> log;
        // The services this pause stopped, in order; Pause may run again and adds each once.
        readonly List<string> stopped = new List<string>();

        /// When true, Dispose leaves the paused services stopped instead of starting them again.
        internal bool PreserveStopped;
        /// Services whose previous state could not be put back, one line each.
        internal readonly List<string> RestoreFailures = new List<string>();

        internal MilelixDataServicePause(List<string> roots, Action<string> log)
        {
            this.roots = roots;
            this.log = log;
        }

        internal void Pause()
        {
            // Every matching service is tried; the ones that did not stop are reported together.
            List<string> failures = new List<string>();
            foreach (ServiceController service in ServiceController.GetServices())
            {
                using (service)
                {
                    string name = service.ServiceName;
                    try
                    {
                        string program = ProgramOf(name);
                        if (program == null || !roots.Any(r => MilelixCleanInstall.Under(program, r))) continue;
                        if (service.Status == ServiceControllerStatus.Stopped) continue;
                        MilelixSelfStops.Mark("stop service " + name + " for the install");
                        if (service.Status != ServiceControllerStatus.StopPending) { service.Stop(); }
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        if (!stopped.Contains(name)) { stopped.Add(name); }
                        log("Service stopped for the install: " + name + " (" + program + ")");
                    }
                    catch (Exception ex) { failures.Add(name + ": " + ex.GetBaseException().Message); }
                }
            }
            if (failures.Count > 0) { throw new IOException("سرویس درسان‌دسک متوقف نشد: " + string.Join("؛ ", failures.ToArray())); }
        }

        public void Dispose()
        {
            // The list is emptied either way, so a second Dispose does nothing.
            if (PreserveStopped)
            {
                if (stopped.Count > 0) { log("Paused services not started again by the pause: " + string.Join(", ", stopped.ToArray())); }
                stopped.Clear();
                return;
            }
            foreach (string name in stopped)
            {
                try
                {
                    using (ServiceController service = new ServiceController(name))
                    {
                        if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending) { service.Start(); }
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        log("Service started again: " + name);
                    }
                }
                catch (Exception ex) { RestoreFailures.Add(name + ": " + ex.GetBaseException().Message); }
            }
            stopped.Clear();
        }

        /// Throws when a MilelixDesk process is still running.
        internal static void RequireNoRunningMilelix()
        {
            List<RunningMilelixProcess> running = new NativeMilelixProcessOperations(new List<MilelixInstallationInfo>(), delegate { }).Find();
            if (running.Count > 0) { throw new InvalidOperationException("درسان‌دسک هنوز در حال اجراست: " + MilelixProcessCloser.Describe(running)); }
        }

        /// The program file a service runs, from its ImagePath; null when it has none.
        static string ProgramOf(string service)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(NativeMilelixServiceSetup.ServicesKey + @"\" + service))
            {
                string image = key == null ? null : key.GetValue("ImagePath") as string;
                string arguments;
                return image == null ? null : MilelixCleanInstall.ProgramOf(Environment.ExpandEnvironmentVariables(image), out arguments);
            }
        }
    }
}
