using System;
using System.IO;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    /// <summary>The last step of a repair: makes sure the client's service is set up and running and starts the client.</summary>
    internal static class MilelixFinishStep
    {
        internal const string HelperFlag = "--finish-service-elevated";
        internal const string LogFlag = "--finish-log=";

        /// <summary>
        /// Runs the finish step through the given operations. Elevated, the service is repaired in
        /// this process; otherwise an elevated copy of the tool does it (RunElevatedHelper). The
        /// service is then read again and the client started when it is not running yet.
        /// </summary>
        internal static MilelixFinishOutcome Run(IMilelixFinishOperations ops, bool elevated)
        {
            var outcome = new MilelixFinishOutcome();
            var record = new MaintenanceResult();
            try
            {
                var steps = ops.Service(record);
                bool changed = false;
                if (elevated) MilelixServiceRepairFlow.Run(steps, true, () => changed = true);
                else record.Log("Elevated service helper: exit=" + ops.RunElevatedHelper(record));
                var state = steps.Read();
                record.Log("Service now: " + MilelixServiceRepairFlow.Describe(state));
                if (string.IsNullOrEmpty(state.Executable))
                {
                    outcome.NeedsAttention = true;
                    outcome.Summary = "فایل برنامهٔ dalmeza\u200Cدسک پیدا نشد (نصب نیست یا نیمه\u200Cکاره است)؛ سرویس راه\u200Cاندازی و برنامه اجرا نشد.";
                }
                else
                {
                    outcome.Installed = true;
                    string service;
                    if (!state.Exists) { outcome.NeedsAttention = true; service = "سرویس dalmeza\u200Cدسک پیدا نشد و ثبت آن هم ممکن نشد."; }
                    else if (!state.Running) { outcome.NeedsAttention = true; service = "سرویس dalmeza\u200Cدسک ثبت است ولی اجرا نشد (وضعیت: " + (state.Status ?? "نامعلوم") + ")."; }
                    else service = changed ? "سرویس dalmeza\u200Cدسک اصلاح شد و در حال اجراست." : "سرویس dalmeza\u200Cدسک در حال اجراست.";
                    string client;
                    try
                    {
                        if (ops.ClientRunning(state.Executable)) client = "برنامه از پیش باز است.";
                        else { ops.StartClient(state.Executable); client = "برنامه اجرا شد."; record.Log("Client started: " + state.Executable); }
                    }
                    catch (Exception ex)
                    {
                        outcome.NeedsAttention = true;
                        client = "اجرای برنامه ممکن نشد: " + ex.GetBaseException().Message;
                        record.Log("Client start failed: " + ex.GetBaseException().Message);
                    }
                    outcome.Summary = service + " " + client;
                }
            }
            catch (Exception ex)
            {
                record.Log("Finish step failed: " + ex.GetBaseException().Message);
                outcome.NeedsAttention = true;
                outcome.Summary = "بررسی سرویس dalmeza\u200Cدسک کامل نشد: " + ex.GetBaseException().Message;
            }
            outcome.Lines.AddRange(record.Lines);
            return outcome;
        }

        /// <summary>
        /// Entry point of the elevated helper started with --finish-service-elevated; returns the process exit code:
        /// 0 the service runs, 1 the repair failed, 2 no program file, 3 no service, 4 the service does not run.
        /// Its lines go to the file named by --finish-log= when given.
        /// </summary>
        internal static int RunElevatedHelper(string[] args)
        {
            var record = new MaintenanceResult();
            int code;
            try
            {
                var steps = new NativeMilelixServiceRepair(record);
                MilelixServiceRepairFlow.Run(steps, true, null);
                var state = steps.Read();
                code = string.IsNullOrEmpty(state.Executable) ? 2 : !state.Exists ? 3 : !state.Running ? 4 : 0;
            }
            catch (Exception ex)
            {
                record.Log("Elevated service helper failed: " + ex.GetBaseException().Message);
                code = 1;
            }
            string log = (args ?? new string[0]).Where(a => a != null && a.StartsWith(LogFlag, StringComparison.Ordinal))
                .Select(a => a.Substring(LogFlag.Length)).FirstOrDefault();
            if (!string.IsNullOrEmpty(log))
            {
                try { File.AppendAllLines(log, record.Lines, new UTF8Encoding(false)); } catch (Exception) { }
            }
            return code;
        }
    }
}
