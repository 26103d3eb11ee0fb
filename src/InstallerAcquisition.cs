using System;
using System.IO;

namespace PrilaVia
{
    /// One acquired installer file: whether it came from the cache, its download record, and its commit to the cache.
    internal sealed class InstallerAcquisition : IDisposable
    {
        internal bool Reused;
        internal InstallerDownloadRecord Record;
        readonly string root;
        // Held open, sharing reads only, until Dispose: the file checked is the file that runs,
        // nothing can replace it in between.
        FileStream held;

        internal InstallerAcquisition(string path, string root, InstallerDownloadRecord record, bool reused)
        {
            this.root = root;
            Record = record;
            Reused = reused;
            held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// Stores the acquired file in the cache once the package has been validated.
        internal void CommitValidated(bool validated)
        {
            // A reused copy is already in the cache; an unvalidated one never goes in.
            if (!validated || Reused) return;
            if (held == null) throw new ObjectDisposedException("InstallerAcquisition");
            held.Position = 0;
            InstallerCache.Store(root, held, Record);
        }

        public void Dispose()
        {
            if (held != null) { held.Dispose(); held = null; }
        }
    }
}
