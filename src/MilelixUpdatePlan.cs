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

        /// Adds the installed copies found now: those with a way to remove them (a product code
        /// or an uninstall command) are replaced, the others are only stopped and kept in mind.
        /// An unset DetectedVersion becomes the newest version found.
        internal MilelixUpdatePlan AddInstalled()
        {
            bool detect = DetectedVersion == null;
            Version newest = null;
            foreach (MilelixInstallationInfo found in DiagnosticEngine.FindInstalledApplicationsStrict())
            {
                bool removable = found.ProductCode != null || !string.IsNullOrWhiteSpace(found.UninstallString) || !string.IsNullOrWhiteSpace(found.QuietUninstallString);
                (removable ? OldInstallations : UnresolvedInstallations).Add(found);
                if (detect && found.ParsedVersion != null && (newest == null || found.ParsedVersion > newest)) { newest = found.ParsedVersion; DetectedVersion = found.DisplayVersion; }
            }
            return this;
        }
    }
}
