using System.Collections.Generic;

namespace PrilaVia
{
    /// The record of one config backup: its folder and the files in it.
    internal sealed class MilelixConfigReceipt
    {
        /// One backed-up file: where it belongs, its copy in the backup, its length and SHA-256.
        internal sealed class Entry
        {
            internal string Path;
            internal string Backup;
            internal long Length;
            internal string Sha256;
        }

        internal string Path;
        internal readonly List<Entry> Files = new List<Entry>();
    }
}
