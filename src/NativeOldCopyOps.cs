using System;

namespace PrilaVia
{
    /// <summary>The production operations for finding and removing an old second copy of the client.</summary>
    internal sealed class NativeOldCopyOps : IOldCopyOps
    {
        private readonly Action<string> log;

        internal NativeOldCopyOps(Action<string> log)
        {
            this.log = log;
        }
    }
}
