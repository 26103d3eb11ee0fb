namespace PrilaVia
{
    /// Where an installer was finally downloaded from, its length and its SHA-256.
    internal sealed class InstallerDownloadRecord
    {
        internal string FinalAddress;
        internal long Length;
        internal string Sha256;
    }
}
