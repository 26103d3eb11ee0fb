using System;

namespace PrilaVia
{
    /// Fetches the installer, reusing a validated copy from the local installer cache when one matches.
    internal static class InstallerCache
    {
        /// The folder that holds cached installers.
        internal static string DefaultRoot
        {
            get { throw new NotImplementedException(); }
        }

        /// Puts the installer at destination, from the cache under root or downloaded from url.
        internal static InstallerAcquisition Acquire(string url, string destination, string root, InstallerHttpTransport transport, Action<int, string> progress, Action<string> log)
        {
            throw new NotImplementedException();
        }
    }
}
