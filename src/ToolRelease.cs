namespace PrilaVia
{
    /// <summary>
    /// One published release of this tool: its version (from the download file name), the
    /// download address the site link redirects to, and the size the server announces.
    /// </summary>
    internal sealed class ToolRelease
    {
        internal string Version;
        internal string Url;
        internal string FileName;
        internal long Length;
    }
}
