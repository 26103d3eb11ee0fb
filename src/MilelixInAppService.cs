using System;

namespace PrilaVia
{
    /// <summary>Turns on the client's own option for running as a service.</summary>
    internal static class MilelixInAppService
    {
        internal static void Enable(string executable, Action<string> log)
        {
            throw new NotImplementedException();
        }
    }
}
