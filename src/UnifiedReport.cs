using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>
    /// The saved result of a unified run: the report folder, its copy on the desktop, and the
    /// detail text of a diagnostic row.
    /// </summary>
    internal static class UnifiedReport
    {
        /// <summary>
        /// A row's detail: its finding, then its solution on the next line; blank parts are left
        /// out.
        /// </summary>
        internal static string Detail(DiagnosticResult row)
        {
            if (row == null) return "";
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(row.Finding)) parts.Add(row.Finding.Trim());
            if (!string.IsNullOrWhiteSpace(row.Solution)) parts.Add(row.Solution.Trim());
            return string.Join("\r\n", parts);
        }

        /// <summary>Saves the outcome with the run log and returns the saved report's path.</summary>
        internal static string Save(UnifiedOutcome outcome, string runLog)
        {
            throw new NotImplementedException();
        }

        /// <summary>Puts a single file for support on the desktop from the saved report; returns its path.</summary>
        internal static string ExportToDesktop(string savedReport)
        {
            throw new NotImplementedException();
        }
    }
}
