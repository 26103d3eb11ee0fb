using System;

namespace PrilaVia
{
    /// <summary>The production network-card operations for the cloned-computer ID reset.</summary>
    internal sealed class NativeCloneMacOps : ICloneMacOps
    {
        private readonly Action<string> log;

        internal NativeCloneMacOps(Action<string> log)
        {
            this.log = log;
        }
    }
}
