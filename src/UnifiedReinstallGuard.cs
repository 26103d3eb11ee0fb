using System;
using System.IO;
using System.Text;

namespace PrilaVia
{
    /// Remembers a build installed while no version could be confirmed, so an unattended pass does not replay it.
    internal static class UnifiedReinstallGuard
    {
        /// <summary>
        /// The machine-wide marker, next to MilelixSelfStops' shared file; null when that file is turned off.
        /// </summary>
        internal static string MarkerPath
        {
            get
            {
                return string.IsNullOrEmpty(MilelixSelfStops.StorePath) ? null
                    : Path.Combine(Path.GetDirectoryName(MilelixSelfStops.StorePath), "unconfirmed-install.txt");
            }
        }

        /// <summary>
        /// The stamped version, or null when none is stored.
        /// </summary>
        internal static string Read()
        {
            var path = MarkerPath;
            if (path == null || !File.Exists(path)) return null;
            var text = File.ReadAllText(path, Encoding.UTF8).Trim();
            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// Stores the version; null clears the stamp.
        /// </summary>
        internal static void Write(string version)
        {
            var path = MarkerPath;
            if (path == null) return;
            if (string.IsNullOrWhiteSpace(version))
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, version.Trim(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Whether the offered version may be installed given the stamped one: anything but the
        /// stamped build itself.
        /// </summary>
        internal static bool Allows(string stamped, string offered)
        {
            if (string.IsNullOrWhiteSpace(stamped) || string.IsNullOrWhiteSpace(offered)) return true;
            try { return UnifiedUpdate.ParseVersion(stamped) != UnifiedUpdate.ParseVersion(offered); }
            catch (InvalidDataException) { return !string.Equals(stamped.Trim(), offered.Trim(), StringComparison.OrdinalIgnoreCase); }
        }
    }
}
