using System;

namespace PrilaVia
{
    /// Reads the newest release from the site's download links and chooses between it and the version API's answer.
    internal static class UnifiedSiteUpdate
    {
        /// <summary>
        /// The site's download link for this architecture and edition; null when none is published
        /// (32-bit multi-user).
        /// </summary>
        internal static string Link(bool x64, bool multiUser)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Opens the site link (one hop at a time through open) and reads the release from the
        /// redirect target's file name.
        /// </summary>
        internal static SiteRelease Discover(Func<string, InstallerHttpResponse> open, bool x64, bool multiUser)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True for a network failure (worth a retry in the other transport mode).
        /// </summary>
        internal static bool Network(Exception error)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The raw multi_user_ids registry value, or null when absent.
        /// </summary>
        internal static string ReadMultiUserValue()
        {
            throw new NotImplementedException();
        }

        internal static bool MultiUserFromRegistry(string raw, bool serverOs)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The release to install: the API's answer or a newer site release (FromSite set).
        /// </summary>
        internal static UnifiedVersionResponse Choose(string current, UnifiedVersionResponse api, bool editionOk, SiteRelease site)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Persian note saying the site release was chosen, and why.
        /// </summary>
        internal static string Announcement(UnifiedVersionResponse api, bool editionOk, string version)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Persian warning: the server offers an edition this Windows cannot use.
        /// </summary>
        internal static string EditionMismatch(string version)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Persian warning: a site package was not installed, with the reason.
        /// </summary>
        internal static string NotInstalled(string version, string reason)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// For a site release, a Persian refusal when the package's signer is not the expected
        /// one; null when the package is acceptable.
        /// </summary>
        internal static string SignerProblem(MilelixPackageInfo package, bool siteRelease)
        {
            throw new NotImplementedException();
        }
    }
}
