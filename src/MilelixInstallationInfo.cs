using System;

namespace PrilaVia
{
    /// One installed MilelixDesk found in the Uninstall registry: its name, version, codes and how to remove it.
    internal sealed class MilelixInstallationInfo
    {
        internal string DisplayText;
        internal string DisplayVersion;
        internal Version ParsedVersion;
        internal string ProductCode;
        internal string RegistryKeyName;
        internal string UninstallString;
        internal string QuietUninstallString;
        internal string InstallLocation;
        internal string RegistryHive;
        internal string RegistryView;
    }
}
