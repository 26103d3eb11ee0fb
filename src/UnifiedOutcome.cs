using System.Collections.Generic;
using System.Linq;

namespace PrilaVia
{
    /// <summary>
    /// What one unified run (or the 64-bit switch) found and did, as shown in the window and
    /// saved in the report.
    /// </summary>
    internal sealed class UnifiedOutcome
    {
        internal List<string> Repairs = new List<string>();
        internal List<string> Healthy = new List<string>();
        internal List<string> Notes = new List<string>();
        /// <summary>Run warnings; they only accumulate.</summary>
        internal List<string> Warnings = new List<string>();
        /// <summary>Warnings of repeatable repairs, keyed by step ("clock", "dns", ...); the latest result wins.</summary>
        internal Dictionary<string, string> RepairWarnings = new Dictionary<string, string>();
        internal DiagnosticRun Scan;
        internal string Error;
        internal bool Blocked;
        internal bool Completed;
        internal bool RestartRequired;
        internal string CurrentVersion;
        internal string AvailableVersion;
        /// <summary>A notice shown above the failure message (from the install result).</summary>
        internal string TopNotice;

        /// <summary>
        /// Everything that needs the user's attention, in order: the run's Warnings, the
        /// RepairWarnings values, then the scan's Error and Warning rows as "title: finding +
        /// solution".
        /// </summary>
        internal List<string> Attention
        {
            get
            {
                var items = new List<string>(Warnings);
                items.AddRange(RepairWarnings.Values);
                if (Scan != null && Scan.Results != null)
                    items.AddRange(Scan.Results
                        .Where(r => r != null && (r.Level == DiagnosticLevel.Error || r.Level == DiagnosticLevel.Warning))
                        .Select(r => r.Title + ": " + UnifiedReport.Detail(r)));
                return items;
            }
        }
    }
}
