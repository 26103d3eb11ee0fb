using System;

namespace PrilaVia
{
    /// Checks the Windows clock and time service before the version request, and resyncs it when asked to repair.
    internal static class UnifiedClock
    {
        /// <summary>
        /// repair=false prepares the clock before the run; repair=true forces a resync after a
        /// clock-skew failure or a scan that found a large offset.
        /// </summary>
        internal static MaintenanceResult Ensure(bool repair)
        {
            throw new NotImplementedException();
        }
        internal static TimeVerification Verify() { throw new NotImplementedException(); }
    }
}
