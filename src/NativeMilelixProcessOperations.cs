using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// Finds and closes the MilelixDesk processes of the given installations on this machine.
    internal sealed class NativeMilelixProcessOperations
    {
        readonly List<MilelixInstallationInfo> installations;
        readonly Action<string> log;

        internal NativeMilelixProcessOperations(List<MilelixInstallationInfo> installations, Action<string> log)
        {
            this.installations = installations;
            this.log = log;
        }
    }
}
