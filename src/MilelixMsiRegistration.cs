using System;

namespace PrilaVia
{
    /// Forgets a broken Windows Installer registration whose program files are gone, after backing it up.
    internal static class MilelixMsiRegistration
    {
        /// Whether the product is a MilelixDesk MSI registration that may be forgotten.
        internal static bool Eligible(MilelixInstallationInfo product)
        {
            throw new NotImplementedException();
        }

        /// Whether the product's program files are gone, judged folder by folder with folderHasApp.
        internal static bool FilesGone(MilelixInstallationInfo product, Func<string, bool> folderHasApp)
        {
            throw new NotImplementedException();
        }

        internal static bool FolderHasApp(string folder)
        {
            throw new NotImplementedException();
        }

        /// The packed (registry) form of a product code GUID, or null when it is not a GUID.
        internal static string Pack(string code)
        {
            throw new NotImplementedException();
        }

        internal static MsiForgetResult Forget(MilelixInstallationInfo product, string backupFolder, NativeMsiRegistrationOps ops)
        {
            throw new NotImplementedException();
        }

        /// Whether the two files have the same content.
        internal static bool SameFile(string a, string b)
        {
            throw new NotImplementedException();
        }
    }
}
