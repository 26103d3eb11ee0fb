using System;

namespace PrilaVia
{
    /// What was read from an installer package: product name, version and signature.
    internal sealed class MilelixPackageInfo
    {
        /// SignatureStatus of a package whose Authenticode signature WinVerifyTrust accepted.
        internal const string Valid = "Valid";

        internal string ProductName;
        internal Version Version;
        internal string VersionText;
        internal string SignatureStatus;
        internal string Signer;
        internal string PackageLine;

        /// The one-line summary of the package checks, with the downloaded length and SHA-256.
        internal string Checks(long length, string sha256)
        {
            return (string.IsNullOrEmpty(ProductName) ? "فایل نصب" : ProductName) + " نسخه " + VersionText
                + "؛ امضا: " + (SignatureStatus == Valid ? "معتبر" : SignatureStatus) + (string.IsNullOrEmpty(Signer) ? "" : " (" + Signer + ")")
                + "؛ حجم: " + length + " بایت؛ SHA-256: " + sha256;
        }
    }
}
