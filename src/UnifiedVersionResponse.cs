using System.Runtime.Serialization;

namespace PrilaVia
{
    /// The version API's answer (newest release, its package address and the server clock), or a site release in the same shape.
    [DataContract]
    internal sealed class UnifiedVersionResponse
    {
        [DataMember(Name = "version")]
        internal string version;

        [DataMember(Name = "url")]
        internal string url;

        [DataMember(Name = "is_force")]
        internal bool is_force;

        /// <summary>
        /// Server clock as ISO 8601 text, e.g. "2026-12-14T09:30:00Z".
        /// </summary>
        [DataMember(Name = "server_time")]
        internal string server_time;

        /// <summary>
        /// Server clock in Unix seconds.
        /// </summary>
        [DataMember(Name = "server_time_unix")]
        internal long server_time_unix;

        /// <summary>
        /// Set by MilelixRepairRelease.FromSite / UnifiedSiteUpdate.Choose when the release was read
        /// from the site's download link instead of the API; never serialized.
        /// </summary>
        internal bool FromSite;
    }
}
