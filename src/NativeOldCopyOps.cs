using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>The production operations for finding and removing an old second copy of the client.</summary>
    internal sealed class NativeOldCopyOps : IOldCopyOps
    {
        private readonly Action<string> log;

        internal NativeOldCopyOps(Action<string> log)
        {
            this.log = log ?? (t => { });
        }

        public List<MilelixInstallationInfo> Installed() { return DiagnosticEngine.FindInstalledApplicationsStrict(); }

        public bool Administrator
        {
            get
            {
                try { return UnifiedProgram.IsAdmin(); }
                catch (Exception) { return false; }
            }
        }

        public List<MilelixDeskUpdater.UninstallCommand> Commands(IList<MilelixInstallationInfo> copies)
        {
            return MilelixDeskUpdater.BuildUninstallCommands(copies);
        }

        public int Run(MilelixDeskUpdater.UninstallCommand command)
        {
            // The removal stops the old copy's processes and maybe the service: a deliberate stop, not a fault.
            using (MilelixSelfStops.Scope("remove old copy"))
            {
                MilelixSelfStops.Mark("remove old copy");
                return MilelixDeskUpdater.RunElevated(command.FileName, command.Arguments, 900000, "حذف نسخهٔ قدیمی\u200Cتر", log);
            }
        }

        public void Log(string text) { log(text); }
    }
}
