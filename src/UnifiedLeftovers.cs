using System;

namespace PrilaVia
{
    /// <summary>Removes traces left behind by old versions of the client.</summary>
    internal static class UnifiedLeftovers
    {
        internal static MaintenanceResult CleanNative(Action<string> log)
        {
            throw new NotImplementedException();
        }
    }
}
