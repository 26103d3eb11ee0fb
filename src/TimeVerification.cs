namespace PrilaVia
{
    /// The scan's clock check (DiagnosticRun.ClockVerification): state, offset from the time source and where the time came from.
    internal sealed class TimeVerification
    {
        internal TimeVerificationState State;
        internal string Message;
        /// <summary>
        /// Local clock minus the source's time, in seconds; null when no time was read.
        /// </summary>
        internal double? OffsetSeconds;
        /// <summary>
        /// The time source that was asked (e.g. the version API's server_time).
        /// </summary>
        internal string Source;
    }
}
