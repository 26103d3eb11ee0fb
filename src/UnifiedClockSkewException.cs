using System;

namespace PrilaVia
{
    /// Thrown when a server answer shows the Windows clock is too far off; callers repair the time and retry.
    internal sealed class UnifiedClockSkewException : Exception
    {
        /// <summary>
        /// Local clock minus the server's clock, in seconds.
        /// </summary>
        internal readonly double OffsetSeconds;

        internal UnifiedClockSkewException(string message, double offsetSeconds)
            : base(message)
        {
            OffsetSeconds = offsetSeconds;
        }
    }
}
