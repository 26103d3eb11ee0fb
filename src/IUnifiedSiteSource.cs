namespace PrilaVia
{
    /// <summary>
    /// Optional part of the operations: the newest release published on the site.
    /// </summary>
    internal interface IUnifiedSiteSource
    {
        /// <summary>Null when the site has no package for this machine.</summary>
        SiteRelease SiteLatest();
    }
}
