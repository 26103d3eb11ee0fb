using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>What MilelixIncomingLimits.Detect found: the incoming limits and the settings they were read from (null when none were found).</summary>
    internal sealed class IncomingDetection
    {
        internal List<IncomingLimit> Limits = new List<IncomingLimit>();
        internal IncomingConfig From;
    }
}
