using System;

namespace PrilaVia
{
    /// <summary>
    /// Finds and downloads this tool's own published release from the site.
    /// </summary>
    internal static class ToolUpdater
    {
        /// <summary>The site link that redirects to the newest tool release (see notes/CONTRACT.md).</summary>
        internal const string Link = "https://dorsandesk.ir/download/prilavia-windows.exe";

        /// <summary>
        /// Downloads the release, reporting 0..100 through progress, and returns the local path of
        /// the new executable.
        /// </summary>
        internal static string Download(ToolRelease release, Action<int> progress)
        {
            throw new NotImplementedException();
        }
    }
}
