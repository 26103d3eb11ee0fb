using System;

namespace PrilaVia
{
    /// Finds the installed application on this Windows machine: version, executable and what is broken.
    internal static class UnifiedInstalled
    {
        internal static InstalledState DetectNative(Action<string> log)
        {
            throw new NotImplementedException();
        }
    }
}
