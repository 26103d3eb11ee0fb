using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>The result of the finish step (service repair and starting the client): log lines, a summary and the verdict.</summary>
    internal sealed class MilelixFinishOutcome
    {
        internal List<string> Lines = new List<string>();
        internal string Summary;
        internal bool Installed;
        internal bool NeedsAttention;
    }
}
