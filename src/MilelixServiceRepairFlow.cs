using System;
using System.IO;

namespace PrilaVia
{
    /// <summary>Repairs the client's service step by step; changed is called when something was changed.</summary>
    internal static class MilelixServiceRepairFlow
    {
        /// <summary>
        /// Registers the service when it is missing or runs another program file than the installed
        /// client, makes it start with Windows and starts it. Without elevation the service is only
        /// read. A failed step is logged; a failed registration stops the flow.
        /// </summary>
        internal static void Run(IMilelixServiceRepair steps, bool elevated, Action changed)
        {
            var state = steps.Read();
            steps.Log("Service: " + Describe(state));
            if (string.IsNullOrEmpty(state.Executable))
            {
                steps.Log("Service repair: the client's program file was not found; nothing to repair.");
                return;
            }
            if (!elevated)
            {
                steps.Log("Service repair: not elevated; the service is only read.");
                return;
            }
            if (!state.Exists || !SameFile(state.ServiceProgram, state.Executable))
            {
                steps.Log(state.Exists ? "Service runs another program file; registering it again for " + state.Executable
                    : "Service not registered; registering it with --install-service.");
                if (!Step(steps, "install", () => steps.Install(state.Executable), changed)) return;
                state = steps.Read();
                steps.Log("Service after install: " + Describe(state));
                if (!state.Exists) { steps.Log("Service still not registered after --install-service."); return; }
            }
            if (!state.Automatic) Step(steps, "automatic start", steps.SetAutomatic, changed);
            if (!state.Running)
            {
                if (Step(steps, "start", steps.Start, changed))
                {
                    state = steps.Read();
                    steps.Log("Service after start: " + Describe(state));
                }
            }
        }

        static bool Step(IMilelixServiceRepair steps, string name, Action action, Action changed)
        {
            try { action(); }
            catch (Exception ex) { steps.Log("Service " + name + " failed: " + ex.GetBaseException().Message); return false; }
            if (changed != null) changed();
            return true;
        }

        internal static string Describe(MilelixServiceState s)
        {
            return s.Exists
                ? "registered, " + (s.Status ?? "?") + (s.Automatic ? ", automatic" : ", not automatic") + ", program " + (s.ServiceProgram ?? "-") + "; client " + (s.Executable ?? "not found")
                : "not registered; client " + (s.Executable ?? "not found");
        }

        /// <summary>True when both paths name the same file (full paths compared without regard to case).</summary>
        internal static bool SameFile(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }
    }
}
