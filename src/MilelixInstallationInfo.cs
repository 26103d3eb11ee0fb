using System;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// One installed MilelixDesk found in the Uninstall registry: its name, version, codes and how to remove it.
    internal sealed class MilelixInstallationInfo
    {
        /// The entry's DisplayName as read; DisplayText adds the version to it.
        internal string DisplayName;
        internal string DisplayText;
        internal string DisplayVersion;
        internal Version ParsedVersion;
        internal string ProductCode;
        internal string RegistryKeyName;
        internal string UninstallString;
        internal string QuietUninstallString;
        internal string InstallLocation;
        internal string DisplayIcon;
        internal string RegistryHive;
        internal string RegistryView;

        /// The leading dotted number of a version text, missing fields counted as zero (so
        /// "1.4.2" and "1.4.2.0" compare equal); null when there is none.
        internal static Version ParseVersion(string text)
        {
            Match m = Regex.Match(text ?? "", @"\A\s*v?(\d{1,9})\.(\d{1,9})(?:\.(\d{1,9}))?(?:\.(\d{1,9}))?");
            if (!m.Success) return null;
            Func<int, int> field = i => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : 0;
            return new Version(field(1), field(2), field(3), field(4));
        }
    }
}
