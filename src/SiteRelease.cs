namespace PrilaVia
{
    /// The newest release published on the site: its version (from the redirect target's file name) and its download link.
    internal sealed class SiteRelease
    {
        internal string Version;
        internal string Url;
    }
}
