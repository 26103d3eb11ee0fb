using System.Collections.Generic;

namespace PrilaVia
{
    // Result of one DiagnosticEngine.Run: the rows, the clock check and the report package.
    internal sealed class DiagnosticRun
    {
        internal List<DiagnosticResult> Results = new List<DiagnosticResult>();
        /// <summary>
        /// The scan's clock check; null when it did not run.
        /// </summary>
        internal TimeVerification ClockVerification;
        /// <summary>
        /// Path of the diagnostic report package (zip); null when none was written.
        /// </summary>
        internal string PackagePath;
    }
}
