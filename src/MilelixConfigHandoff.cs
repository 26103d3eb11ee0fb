using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PrilaVia
{
    /// Keeps a verified config backup as pending between runs, so a failed update leaves it for the next one.
    internal static class MilelixConfigHandoff
    {
        /// The file that records the pending backup.
        internal static string PendingPath
        {
            get { return Path.Combine(MilelixDataFiles.ToolFolder, "ConfigPending.txt"); }
        }

        /// The pending backup for root saved by the user with this SID, or null when there is none.
        internal static MilelixConfigBackup Load(MilelixDataRoot root, string path, string sid)
        {
            if (!File.Exists(path)) { return null; }
            Dictionary<string, string> head;
            List<string[]> files;
            Parse(path, out head, out files);
            // A backup kept by another account, or for another data folder, is not this one's.
            if (!Same(Value(head, "sid"), sid) || !Same(Value(head, "root"), root.Path)) { return null; }
            MilelixConfigBackup backup = new MilelixConfigBackup(root) { Receipt = new MilelixConfigReceipt { Path = Value(head, "receipt") } };
            foreach (string[] file in files)
            {
                long length;
                if (file.Length != 4 || !long.TryParse(file[2], NumberStyles.None, CultureInfo.InvariantCulture, out length)) { throw new InvalidDataException("پروندهٔ config در انتظار خراب است: " + path); }
                // Only files of this root's config folder are ever written back.
                if (!MilelixCleanInstall.Under(file[0], backup.ConfigFolder)) { throw new InvalidDataException("پروندهٔ config در انتظار به بیرون از پوشهٔ config اشاره می‌کند: " + file[0]); }
                backup.Receipt.Files.Add(new MilelixConfigReceipt.Entry { Path = file[0], Backup = file[1], Length = length, Sha256 = file[3] });
            }
            // A kept backup whose copies were since damaged or removed is refused; the next Save
            // replaces the record.
            backup.Verify();
            return backup;
        }

        internal static void Save(MilelixConfigBackup backup, string path, string sid)
        {
            if (string.IsNullOrWhiteSpace(sid)) { throw new ArgumentException("sid"); }
            StringBuilder text = new StringBuilder();
            text.Append("sid\t").Append(sid.Trim()).Append("\r\n");
            text.Append("root\t").Append(backup.Root.Path).Append("\r\n");
            text.Append("receipt\t").Append(backup.Receipt.Path).Append("\r\n");
            foreach (MilelixConfigReceipt.Entry entry in backup.Receipt.Files)
            {
                text.Append("file\t").Append(entry.Path).Append('\t').Append(entry.Backup).Append('\t')
                    .Append(entry.Length.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(entry.Sha256).Append("\r\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Written beside the target first, so a failed write leaves the earlier record whole.
            string temp = path + ".tmp";
            File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
            if (File.Exists(path)) { File.Delete(path); }
            File.Move(temp, path);
        }

        /// Marks the pending backup as used once it has been restored.
        internal static void Consume(MilelixConfigBackup backup, string path, string sid)
        {
            if (backup == null || backup.Receipt == null || !File.Exists(path)) { return; }
            Dictionary<string, string> head;
            List<string[]> files;
            Parse(path, out head, out files);
            // Another user's record, or a record of another backup, is left alone.
            if (Same(Value(head, "sid"), sid) && Same(Value(head, "receipt"), backup.Receipt.Path)) { File.Delete(path); }
        }

        static void Parse(string path, out Dictionary<string, string> head, out List<string[]> files)
        {
            head = new Dictionary<string, string>(StringComparer.Ordinal);
            files = new List<string[]>();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Length == 0) continue;
                string[] parts = line.Split('\t');
                if (parts.Length < 2) { throw new InvalidDataException("پروندهٔ config در انتظار خراب است: " + path); }
                if (parts[0] == "file") { string[] file = new string[parts.Length - 1]; Array.Copy(parts, 1, file, 0, file.Length); files.Add(file); }
                else { head[parts[0]] = parts[1]; }
            }
        }

        static string Value(Dictionary<string, string> head, string key)
        {
            string value;
            return head.TryGetValue(key, out value) ? value : null;
        }

        static bool Same(string a, string b)
        {
            return a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
