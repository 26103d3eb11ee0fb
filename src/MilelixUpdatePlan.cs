using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// What one install run is to do: the package to fetch, the versions involved and the installations it replaces.
    internal sealed class MilelixUpdatePlan
    {
        internal readonly List<MilelixInstallationInfo> OldInstallations = new List<MilelixInstallationInfo>();
        internal readonly List<MilelixInstallationInfo> UnresolvedInstallations = new List<MilelixInstallationInfo>();
        internal string InstallerUrl;
        internal string InstallerFileName;
        internal string DetectedVersion;
        internal Version MinimumVersion;
        internal string ArchitectureLabel;
        internal bool RequireAuthenticodeSignature;
        internal bool SiteRelease;
        internal bool ResetRandomId;
    }
}
