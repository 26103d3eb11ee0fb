using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// Machine-side effects of the install rescue: MSI properties, previous packages, the 32-bit fallback and msiexec runs.
    internal static class MilelixRescueNative
    {
        /// A property from an MSI package's Property table.
        internal static string Property(string msiPath, string name)
        {
            throw new NotImplementedException();
        }

        /// Gathers what MilelixUpgradeFirst.Decide needs about the package and the installed products.
        internal static UpgradeFacts Facts(string installer, bool exe, MilelixUpdatePlan plan, Version packageVersion)
        {
            throw new NotImplementedException();
        }

        /// Keeps the installer packages of the installed version, for a reinstall if the new one fails.
        internal static List<PreviousPackage> CapturePrevious(MilelixUpdatePlan plan, Action<string> log, out string previousVersion)
        {
            throw new NotImplementedException();
        }

        internal static Version WindowsVersion()
        {
            throw new NotImplementedException();
        }

        /// Whether a MilelixDesk product (or one with the given UpgradeCode) is still installed.
        internal static bool StillInstalled(MilelixUpdatePlan plan, string upgradeCode)
        {
            throw new NotImplementedException();
        }

        /// Downloads and installs the 32-bit package.
        internal static RescueAttempt OtherArchitecture(MilelixUpdatePlan plan, Action<int, string> progress, Action<string> log)
        {
            throw new NotImplementedException();
        }

        /// Runs one MSI package for a rescue step.
        internal static RescueAttempt RunMsi(RescueStep step, string path, string version, Action<string> log)
        {
            throw new NotImplementedException();
        }
    }
}
