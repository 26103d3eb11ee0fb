using System;
using System.IO;
using System.Security.Cryptography;

namespace PrilaVia
{
    /// A backup of the MilelixDesk config files of one data folder, and its restore.
    internal sealed class MilelixConfigBackup
    {
        readonly MilelixDataRoot root;

        /// Called with a line for each file left out of the backup.
        internal Action<string> Skip;
        /// How many files were left out by Capture.
        internal int Skipped;
        /// What was backed up and where; set by Capture.
        internal MilelixConfigReceipt Receipt;

        internal MilelixConfigBackup(MilelixDataRoot root)
        {
            this.root = root;
        }

        internal MilelixDataRoot Root { get { return root; } }

        /// The config folder of the data root: its files are what the backup holds.
        internal string ConfigFolder { get { return Path.Combine(root.Path, "config"); } }

        /// Copies the config files into folder and fills Receipt.
        internal void Capture(string folder)
        {
            MilelixConfigReceipt receipt = new MilelixConfigReceipt { Path = folder };
            Skipped = 0;
            // No config folder means nothing to keep: the receipt stays empty.
            if (Directory.Exists(ConfigFolder))
            {
                foreach (string file in Directory.GetFiles(ConfigFolder, "*.toml"))
                {
                    try
                    {
                        MilelixDataFiles.RequirePlainPath(file);
                        byte[] data = Read(file);
                        string backup = Path.Combine(folder, Path.GetFileName(file));
                        File.WriteAllBytes(backup, data);
                        receipt.Files.Add(new MilelixConfigReceipt.Entry { Path = file, Backup = backup, Length = data.LongLength, Sha256 = Hash(data) });
                    }
                    catch (Exception ex)
                    {
                        Skipped++;
                        if (Skip != null) { Skip("Config not backed up: " + file + " | " + ex.GetBaseException().Message); }
                    }
                }
            }
            Receipt = receipt;
        }

        /// Throws unless every file in Receipt is still intact in the backup.
        internal void Verify()
        {
            if (Receipt == null) { throw new InvalidOperationException("از config پشتیبانی گرفته نشده است."); }
            foreach (MilelixConfigReceipt.Entry entry in Receipt.Files)
            {
                if (!File.Exists(entry.Backup) || new FileInfo(entry.Backup).Length != entry.Length || Sha256(entry.Backup) != entry.Sha256)
                {
                    throw new IOException("پشتیبان config سالم نیست: " + entry.Backup);
                }
            }
        }

        /// Puts the backed-up files back; folder holds the copy of the files it replaces.
        internal void Restore(string folder, Action<string> log)
        {
            Verify();
            // The files about to be overwritten go to their own subfolder, apart from the backup.
            string replaced = Path.Combine(folder, "Replaced-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture));
            foreach (MilelixConfigReceipt.Entry entry in Receipt.Files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(entry.Path));
                // A link on the file, or on a folder above a file that is gone, would carry the
                // write elsewhere.
                MilelixDataFiles.RequirePlainPath(File.Exists(entry.Path) ? entry.Path : Path.GetDirectoryName(entry.Path));
                if (File.Exists(entry.Path))
                {
                    if (Sha256(entry.Path) == entry.Sha256) { log("Config unchanged: " + entry.Path); continue; }
                    Directory.CreateDirectory(replaced);
                    File.WriteAllBytes(Path.Combine(replaced, Path.GetFileName(entry.Path)), Read(entry.Path));
                }
                File.WriteAllBytes(entry.Path, File.ReadAllBytes(entry.Backup));
                if (Sha256(entry.Path) != entry.Sha256) { throw new IOException("config بازگردانده نشد: " + entry.Path); }
                log("Config restored: " + entry.Path);
            }
        }

        /// The SHA-256 of a file as lowercase hex; the file may be open elsewhere.
        internal static string Sha256(string path)
        {
            return Hash(Read(path));
        }

        static byte[] Read(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        static string Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        }
    }
}
