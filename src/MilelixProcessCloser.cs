using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaVia
{
    /// Closes running MilelixDesk processes before files are replaced.
    internal static class MilelixProcessCloser
    {
        /// Closes the running processes found by ops once confirm accepts them.
        internal static void EnsureClosed(NativeMilelixProcessOperations ops, Func<List<RunningMilelixProcess>, bool> confirm, Action<string> log)
        {
            List<RunningMilelixProcess> running = ops.Find();
            if (running.Count == 0) { return; }
            log("Running MilelixDesk processes: " + Describe(running));
            if (!confirm(running)) { throw new OperationCanceledException("بستن درسان‌دسک در حال اجرا پذیرفته نشد؛ کار متوقف شد."); }
            // Marked before the stop, so the scan does not count this exit as a fault.
            MilelixSelfStops.Mark("close MilelixDesk before the install");
            ops.Close(running);
            List<RunningMilelixProcess> left = ops.Find();
            if (left.Count > 0) { throw new IOException("درسان‌دسک بسته نشد و هنوز در حال اجراست: " + Describe(left)); }
        }

        /// Stops every remaining MilelixDesk process.
        internal static void StopAll(Action<string> log)
        {
            NativeMilelixProcessOperations ops = new NativeMilelixProcessOperations(new List<MilelixInstallationInfo>(), log);
            List<RunningMilelixProcess> running = ops.Find();
            if (running.Count == 0) { return; }
            MilelixSelfStops.Mark("stop every MilelixDesk process");
            ops.Close(running);
            List<RunningMilelixProcess> left = ops.Find();
            if (left.Count > 0) { log("Still running after the stop: " + Describe(left)); }
        }

        internal static string Describe(List<RunningMilelixProcess> processes)
        {
            return string.Join(", ", processes.Select(p => p.Name + " (" + p.Id + (p.Path == null ? "" : ", " + p.Path) + ")").ToArray());
        }
    }
}
