using System.Collections.Generic;

namespace PrilaVia
{
    /// Registry leftovers of old MilelixDesk installations found before a reinstall.
    internal sealed class RegistryCleanupScan
    {
        /// One registry key to remove.
        internal sealed class Entry
        {
            internal string Hive;
            internal string View;
            internal string Key;
            internal string Description;
            internal MilelixInstallationInfo Installation;
        }

        internal readonly List<Entry> Entries = new List<Entry>();
        internal readonly List<string> Notes = new List<string>();
    }
}
