namespace PrilaVia
{
    // Severity of one diagnostic scan row.
    internal enum DiagnosticLevel
    {
        Info,
        Ok,
        Warning,
        Error,
    }
}
