using System;

namespace PrilaVia
{
    // Windows implementation of IWrongCardOps.
    internal sealed class NativeWrongCardOps : IWrongCardOps
    {
        private readonly Action<string> log;

        internal NativeWrongCardOps(Action<string> log)
        {
            this.log = log;
        }
    }
}
