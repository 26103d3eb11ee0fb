using System;

namespace PrilaVia
{
    /// <summary>
    /// The connection and DNS step of a run: checks name resolution and, when the policy allows,
    /// changes DNS (backing up the previous settings for MilelixDnsRepair).
    /// </summary>
    internal static class UnifiedDns
    {
        /// <summary>Set when the user chose "DNS تغییر نکند" (box or --no-dns); the step is then skipped.</summary>
        internal static volatile bool SkipByUser;

        /// <summary>Set by the program's start; without it the step never changes DNS.</summary>
        internal static volatile bool PolicyEnabled;

        /// <summary>
        /// Runs the step. desktop is where a user-facing note may be written; report receives
        /// (stage, status, detail) rows.
        /// </summary>
        internal static MaintenanceResult Configure(string desktop, Action<string, string, string> report)
        {
            throw new NotImplementedException();
        }
    }
}
