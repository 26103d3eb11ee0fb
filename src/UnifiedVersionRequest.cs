using System.Runtime.Serialization;

namespace PrilaVia
{
    /// JSON body posted to the version API (UnifiedUpdate.Endpoint); member names are the wire names.
    [DataContract]
    internal sealed class UnifiedVersionRequest
    {
        /// <summary>
        /// The installed version, or "0.0.0" when nothing usable is installed.
        /// </summary>
        [DataMember(Name = "version")]
        internal string version;

        [DataMember(Name = "os")]
        internal string os = "windows";

        /// <summary>
        /// Environment.OSVersion.Version as text.
        /// </summary>
        [DataMember(Name = "os_version")]
        internal string os_version;

        /// <summary>
        /// "x86_64" or "x86".
        /// </summary>
        [DataMember(Name = "arch")]
        internal string arch;
    }
}
