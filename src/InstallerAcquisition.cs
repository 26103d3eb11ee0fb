using System;

namespace PrilaVia
{
    /// One acquired installer file: whether it came from the cache, its download record, and its commit to the cache.
    internal sealed class InstallerAcquisition : IDisposable
    {
        internal bool Reused;
        internal InstallerDownloadRecord Record;

        /// Stores the acquired file in the cache once the package has been validated.
        internal void CommitValidated(bool validated)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
