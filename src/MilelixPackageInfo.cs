using System;

namespace PrilaVia
{
    /// What was read from an installer package: product name, version and signature.
    internal sealed class MilelixPackageInfo
    {
        internal string ProductName;
        internal Version Version;
        internal string VersionText;
        internal string SignatureStatus;
        internal string Signer;
        internal string PackageLine;

        /// The one-line summary of the package checks, with the downloaded length and SHA-256.
        internal string Checks(long length, string sha256)
        {
            throw new NotImplementedException();
        }
    }
}
