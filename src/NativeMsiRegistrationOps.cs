using System;

namespace PrilaVia
{
    /// The registry work behind MilelixMsiRegistration.Forget on this machine.
    internal sealed class NativeMsiRegistrationOps
    {
        readonly Action<string> log;

        internal NativeMsiRegistrationOps(Action<string> log)
        {
            this.log = log;
        }
    }
}
