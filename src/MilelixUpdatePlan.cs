using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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

        /// A plan for the package at url, with the installed copies found now: those with a way
        /// to remove them (a product code or an uninstall command) are replaced, the others are
        /// only stopped and kept in mind (unresolved). minimum is the lowest package version accepted.
        internal static MilelixUpdatePlan For(string url, Version minimum, bool siteRelease, bool x64)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) throw new InvalidDataException("نشانی فایل نصب معتبر نیست: " + url);
            var plan = new MilelixUpdatePlan
            {
                InstallerUrl = url,
                InstallerFileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)),
                MinimumVersion = minimum,
                ArchitectureLabel = x64 ? "x86_64" : "x86",
                RequireAuthenticodeSignature = true,
                SiteRelease = siteRelease
            };
            if (string.IsNullOrWhiteSpace(plan.InstallerFileName) || plan.InstallerFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("نام فایل نصب در نشانی معتبر نیست: " + url);
            foreach (MilelixInstallationInfo found in DiagnosticEngine.FindInstalledApplicationsStrict())
            {
                bool removable = found.ProductCode != null || !string.IsNullOrWhiteSpace(found.UninstallString) || !string.IsNullOrWhiteSpace(found.QuietUninstallString);
                (removable ? plan.OldInstallations : plan.UnresolvedInstallations).Add(found);
            }
            MilelixInstallationInfo newest = plan.OldInstallations.Concat(plan.UnresolvedInstallations)
                .Where(i => i.ParsedVersion != null).OrderByDescending(i => i.ParsedVersion).FirstOrDefault();
            plan.DetectedVersion = newest == null ? null : newest.DisplayVersion;
            return plan;
        }
    }
}
