using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    /// The service's identity config files, and a backed-up identity waiting to be put back after an install.
    internal static class MilelixServiceIdentity
    {
        /// The marker file that names a pending service identity backup.
        internal static string PendingMarker
        {
            get { return Path.Combine(MilelixDataFiles.ToolFolder, "ServiceIdentity.pending"); }
        }

        internal static bool Pending(string marker)
        {
            return !string.IsNullOrEmpty(marker) && File.Exists(marker) && new FileInfo(marker).Length > 0;
        }

        /// Puts the pending service identity back and retires the marker.
        internal static void Restore(string marker, Action<string> log)
        {
            // One line per file: the backup copy, a tab, the file it belongs at. Every backup is
            // checked before anything is written, so a broken marker changes nothing.
            List<string[]> files = File.ReadAllLines(marker, Encoding.UTF8).Where(l => l.Trim().Length > 0).Select(l => l.Split('\t')).ToList();
            foreach (string[] file in files)
            {
                if (file.Length != 2 || !File.Exists(file[0])) { throw new IOException("پشتیبان شناسهٔ سرویس پیدا نشد: " + string.Join(" ", file)); }
                if (!ServiceConfigFiles().Any(p => string.Equals(p, file[1], StringComparison.OrdinalIgnoreCase))) { throw new IOException("مسیر شناسهٔ سرویس پذیرفته نیست: " + file[1]); }
            }
            foreach (string[] file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file[1]));
                MilelixDataFiles.RequirePlainPath(File.Exists(file[1]) ? file[1] : Path.GetDirectoryName(file[1]));
                byte[] data = File.ReadAllBytes(file[0]);
                File.WriteAllBytes(file[1], data);
                if (!File.ReadAllBytes(file[1]).SequenceEqual(data)) { throw new IOException("شناسهٔ سرویس بازگردانده نشد: " + file[1]); }
                log("Service identity restored: " + file[1] + " (from " + file[0] + ")");
            }
            string retired = marker + ".restored-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            File.Move(marker, retired);
            log("Service identity marker retired: " + retired);
        }

        /// The service config files that can hold the identity.
        internal static List<string> ServiceConfigFiles()
        {
            // The identity lives in MilelixDesk.toml of each service profile (Roaming-N).
            return MilelixDataFiles.Roots().Where(r => r.Key.StartsWith("Roaming-", StringComparison.Ordinal))
                .Select(r => Path.Combine(r.Path, MilelixDataFiles.ConfigSubfolder, MilelixAppConfig.MainFile)).ToList();
        }
    }
}
