using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    /// Forgets a broken Windows Installer registration whose program files are gone, after backing it up.
    internal static class MilelixMsiRegistration
    {
        /// Whether the product is a MilelixDesk MSI registration that may be forgotten.
        internal static bool Eligible(MilelixInstallationInfo product)
        {
            // A product code, an uninstall that goes through msiexec (or none), and the product's name.
            if (product == null || (Pack(product.ProductCode) ?? Pack(product.RegistryKeyName)) == null) return false;
            string command = product.QuietUninstallString ?? product.UninstallString ?? "";
            return (command.Length == 0 || command.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0)
                && UnifiedInstalled.IsAppName(product.DisplayName ?? product.DisplayText);
        }

        /// Whether the product's program files are gone, judged folder by folder with folderHasApp.
        internal static bool FilesGone(MilelixInstallationInfo product, Func<string, bool> folderHasApp)
        {
            // The recorded folder and the default program folders of both architectures.
            List<string> folders = new List<string>();
            if (!string.IsNullOrWhiteSpace(product.InstallLocation)) { folders.Add(product.InstallLocation.Trim().Trim('"')); }
            folders.AddRange(UnifiedInstalled.DefaultFolders());
            return !folders.Any(folderHasApp);
        }

        internal static bool FolderHasApp(string folder)
        {
            return Directory.Exists(folder) && File.Exists(Path.Combine(folder, UnifiedInstalled.ExecutableName));
        }

        /// The packed (registry) form of a product code GUID, or null when it is not a GUID.
        internal static string Pack(string code)
        {
            // {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}: the first three groups are reversed whole,
            // the last two byte by byte (each pair of digits swapped).
            string braced = MilelixUpgradeFirst.Code(code);
            if (braced == null) return null;
            string[] groups = braced.Trim('{', '}').Split('-');
            StringBuilder packed = new StringBuilder(32);
            for (int i = 0; i < 3; i++) { packed.Append(groups[i].Reverse().ToArray()); }
            string rest = groups[3] + groups[4];
            for (int i = 0; i < rest.Length; i += 2) { packed.Append(rest[i + 1]).Append(rest[i]); }
            return packed.ToString();
        }

        internal static MsiForgetResult Forget(MilelixInstallationInfo product, string backupFolder, NativeMsiRegistrationOps ops)
        {
            MsiForgetResult result = new MsiForgetResult();
            string packed = Pack(product.ProductCode) ?? Pack(product.RegistryKeyName);
            if (packed == null) { result.Error = "no product code"; return result; }
            try
            {
                List<RegistryCleanupScan.Entry> keys = ops.Find(packed, product);
                if (keys.Count == 0) { result.Error = "no registration keys found for " + packed; return result; }
                // Every key is backed up before the first one is removed.
                Directory.CreateDirectory(backupFolder);
                for (int i = 0; i < keys.Count; i++) { ops.Backup(keys[i], Path.Combine(backupFolder, (i + 1).ToString("00") + ".reg")); }
                foreach (RegistryCleanupScan.Entry key in keys)
                {
                    ops.Delete(key);
                    result.Removed.Add(key.Hive + "\\" + key.Key);
                }
                result.Done = true;
            }
            catch (Exception ex) { result.Error = ex.GetBaseException().Message; }
            return result;
        }

        /// Whether the two files have the same content.
        internal static bool SameFile(string a, string b)
        {
            return new FileInfo(a).Length == new FileInfo(b).Length && MilelixConfigBackup.Sha256(a) == MilelixConfigBackup.Sha256(b);
        }
    }
}
