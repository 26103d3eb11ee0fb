namespace PrilaVia
{
    /// <summary>
    /// Tone of the run's summary sentence (UnifiedSummary.Text).
    /// </summary>
    internal enum SummaryTone
    {
        Healthy,
        Notes,
        Problems
    }
}
