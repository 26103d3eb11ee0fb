namespace PrilaVia
{
    /// Outcome of comparing the Windows clock with a trusted time source during a scan.
    internal enum TimeVerificationState
    {
        Verified,
        OffsetTooLarge,
        ProbeFailed
    }
}
