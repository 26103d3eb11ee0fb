namespace PrilaVia
{
    // One row of the diagnostic scan: title, severity, status text, finding and solution.
    internal sealed class DiagnosticResult
    {
        internal string Title;
        internal DiagnosticLevel Level;
        internal string Status;
        internal string Finding;
        internal string Solution;
    }
}
