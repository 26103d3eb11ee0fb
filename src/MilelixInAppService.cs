using System;

namespace PrilaVia
{
    /// <summary>Turns on the client's own option for running as a service.</summary>
    internal static class MilelixInAppService
    {
        /// <summary>The client's option that, set to Y, keeps its service idle.</summary>
        internal const string StopOption = "stop-service";

        internal static void Enable(string executable, Action<string> log)
        {
            WriteOption(executable, StopOption, "N", log);
        }

        /// <summary>
        /// Writes one option through the client's own --option; only a client program file is run.
        /// Throws when there is none or the client refuses the write.
        /// </summary>
        internal static void WriteOption(string executable, string key, string value, Action<string> log)
        {
            if (string.IsNullOrEmpty(executable)) throw new InvalidOperationException("the client's program file was not found");
            if (!NativeMilelixServiceSetup.ProductFile(executable)) throw new InvalidOperationException("not a MilelixDesk program file: " + executable);
            var run = DiagnosticEngine.RunCommand(executable, "--option " + key + " " + value, 20000);
            string output = (run.Output ?? "").Trim();
            log("--option " + key + " " + value + ": exit=" + run.ExitCode + (run.TimedOut ? " (timed out)" : "")
                + (output.Length > 0 ? " | " + (output.Length > 200 ? output.Substring(0, 200) + "…" : output) : ""));
            if (MilelixEchoOption.Refused(run)) throw new InvalidOperationException("--option " + key + " was not accepted (exit " + run.ExitCode + ")");
        }
    }
}
