using System;

namespace PrilaVia
{
    /// <summary>Makes sure Windows Firewall lets the client through.</summary>
    internal static class UnifiedFirewall
    {
        internal static MaintenanceResult EnsureNative(Action<string> log)
        {
            throw new NotImplementedException();
        }
    }
}
