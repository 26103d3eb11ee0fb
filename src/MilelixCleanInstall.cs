using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// What a clean reinstall removes: the program folders of the old installations.
    internal static class MilelixCleanInstall
    {
        /// The folders that belong to the given installations.
        internal static List<string> RemovalRoots(IEnumerable<MilelixInstallationInfo> installations)
        {
            throw new NotImplementedException();
        }
    }
}
