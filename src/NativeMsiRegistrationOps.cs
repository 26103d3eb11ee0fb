/*
 * Finds, backs up and deletes the registry keys that register one Windows Installer product on
 * this machine. Find builds candidate entries from the packed code: the fixed Installer key paths,
 * any UpgradeCodes key that lists only this product, and the product's Uninstall entry. It returns
 * only the keys that exist. Backup exports a key tree as UTF-16 .reg text, and Delete removes the
 * tree and then checks that it is gone. Every entry is opened through Base, which turns its Hive
 * and View text into a base key of the matching registry view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace PrilaVia
{
    /// The registry work behind MilelixMsiRegistration.Forget on this machine.
    internal sealed class NativeMsiRegistrationOps
    {
        /// <summary>
        /// Sink for the progress lines of Backup and Delete.
        /// </summary>
        readonly Action<string> log;

        internal NativeMsiRegistrationOps(Action<string> log)
        {
            this.log = log;
        }

        /// The Windows Installer keys that register the product with this packed code, and its
        /// Uninstall entry; only keys that exist.
        internal List<RegistryCleanupScan.Entry> Find(string packed, MilelixInstallationInfo product)
        {
            List<RegistryCleanupScan.Entry> keys = new List<RegistryCleanupScan.Entry>();
            string[] machine = { @"SOFTWARE\Classes\Installer\Products\", @"SOFTWARE\Classes\Installer\Features\", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" };
            // Each fixed key is read in the 64-bit machine view, and its description ends with the
            // path's last segment, e.g. "Windows Installer Products".
            foreach (string prefix in machine) { keys.Add(Entry("HKEY_LOCAL_MACHINE", "Registry64", prefix + packed, "Windows Installer " + prefix.TrimEnd('\\').Split('\\').Last())); }
            // An UpgradeCodes key is removed only when this product is the only one it lists.
            using (RegistryKey hive = Base(keys[0]))
            using (RegistryKey upgrades = hive.OpenSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes"))
            {
                // A missing UpgradeCodes key gives no candidates.
                foreach (string name in upgrades == null ? new string[0] : upgrades.GetSubKeyNames())
                {
                    using (RegistryKey upgrade = upgrades.OpenSubKey(name))
                    {
                        // A subkey that vanished after it was listed has no values and is skipped.
                        string[] values = upgrade == null ? new string[0] : upgrade.GetValueNames();
                        // Value names are compared case-insensitively with the packed code, and a
                        // key is kept only when that name is its single value.
                        if (values.Length == 1 && values[0].Equals(packed, StringComparison.OrdinalIgnoreCase)) { keys.Add(Entry("HKEY_LOCAL_MACHINE", "Registry64", @"SOFTWARE\Classes\Installer\UpgradeCodes\" + name, "Windows Installer UpgradeCodes")); }
                    }
                }
            }
            RegistryCleanupScan.Entry uninstall = MilelixRegistryCleanup.UninstallEntry(product);
            if (uninstall != null) { keys.Add(uninstall); }
            // Candidates are probed here, the Uninstall entry included, so callers get only keys
            // present at scan time.
            return keys.Where(Exists).ToList();
        }

        /// Writes the key and everything under it to a .reg file that puts it back when opened.
        internal void Backup(RegistryCleanupScan.Entry entry, string file)
        {
            StringBuilder text = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            using (RegistryKey key = Base(entry).OpenSubKey(entry.Key))
            {
                // A missing key aborts the backup, so Delete is not reached with nothing saved.
                if (key == null) { throw new IOException("کلید رجیستری پیدا نشد: " + entry.Key); }
                // The export needs the entry's view because a 32-bit key must be written back
                // under WOW6432Node.
                Export(key, View(entry.View) == RegistryView.Registry32, text);
            }
            // Encoding.Unicode writes UTF-16 LE with a byte-order mark, which the "Version 5.00"
            // header expects.
            File.WriteAllText(file, text.ToString(), Encoding.Unicode);
            log("Registry backup: " + entry.Hive + "\\" + entry.Key + " -> " + file);
        }

        internal void Delete(RegistryCleanupScan.Entry entry)
        {
            // Passing false keeps DeleteSubKeyTree from throwing on an absent key, and the check
            // below decides success.
            using (RegistryKey hive = Base(entry)) { hive.DeleteSubKeyTree(entry.Key, false); }
            // A key still present after deletion is reported as a failure instead of being logged
            // as removed.
            if (Exists(entry)) { throw new IOException("کلید رجیستری پاک نشد: " + entry.Key); }
            log("Registry key removed: " + entry.Hive + "\\" + entry.Key + " (" + entry.View + ")");
        }

        internal static RegistryCleanupScan.Entry Entry(string hive, string view, string key, string description)
        {
            return new RegistryCleanupScan.Entry { Hive = hive, View = view, Key = key, Description = description };
        }

        static bool Exists(RegistryCleanupScan.Entry entry)
        {
            using (RegistryKey hive = Base(entry))
            using (RegistryKey key = hive.OpenSubKey(entry.Key)) { return key != null; }
        }

        /// <summary>
        /// Any hive text that names neither the current user nor the users hive, null included,
        /// maps to the local machine.
        /// </summary>
        static RegistryKey Base(RegistryCleanupScan.Entry entry)
        {
            string hive = (entry.Hive ?? "").ToUpperInvariant();
            RegistryHive which = hive.Contains("CURRENT_USER") || hive == "HKCU" || hive == "CURRENTUSER" ? RegistryHive.CurrentUser
                : hive.Contains("USERS") || hive == "HKU" ? RegistryHive.Users : RegistryHive.LocalMachine;
            return RegistryKey.OpenBaseKey(which, View(entry.View));
        }

        static RegistryView View(string view)
        {
            string text = view ?? "";
            // "32" is tested first, so "Registry32" gives the 32-bit view, "Registry64" the 64-bit
            // one, and null or other text the process default.
            return text.Contains("32") ? RegistryView.Registry32 : text.Contains("64") ? RegistryView.Registry64 : RegistryView.Default;
        }

        static void Export(RegistryKey key, bool wow, StringBuilder text)
        {
            // A 32-bit view key of the machine's SOFTWARE lives under WOW6432Node when imported.
            string name = key.Name;
            // The prefix is 28 characters, so HKEY_LOCAL_MACHINE\SOFTWARE\Foo becomes
            // HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Foo.
            if (wow && name.StartsWith(@"HKEY_LOCAL_MACHINE\SOFTWARE\", StringComparison.OrdinalIgnoreCase)) { name = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\" + name.Substring(28); }
            text.Append("\r\n[").Append(name).Append("]\r\n");
            foreach (string value in key.GetValueNames())
            {
                // An empty value name is the key's default value, which .reg files write as @.
                text.Append(value.Length == 0 ? "@" : Quote(value)).Append('=');
                // Environment names stay unexpanded, so an ExpandString is saved with its %VAR%
                // text intact.
                object data = key.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                switch (key.GetValueKind(value))
                {
                    case RegistryValueKind.String: text.Append(Quote((string)data)); break;
                    // The DWORD arrives as a signed int, and the unchecked cast keeps its bits, so
                    // -1 is written as dword:ffffffff.
                    case RegistryValueKind.DWord: text.Append("dword:").Append(unchecked((uint)(int)data).ToString("x8")); break;
                    case RegistryValueKind.QWord: Hex(text, "hex(b):", BitConverter.GetBytes((long)data)); break;
                    case RegistryValueKind.ExpandString: Hex(text, "hex(2):", Encoding.Unicode.GetBytes((string)data + "\0")); break;
                    // Each string gets its own terminator plus one final terminator: {"a","b"}
                    // gives "a\0b\0\0", i.e. 61,00,00,00,62,00,00,00,00,00.
                    case RegistryValueKind.MultiString: Hex(text, "hex(7):", Encoding.Unicode.GetBytes(string.Concat(((string[])data).Select(s => s + "\0").ToArray()) + "\0")); break;
                    case RegistryValueKind.None: Hex(text, "hex(0):", data as byte[] ?? new byte[0]); break;
                    default: Hex(text, "hex:", data as byte[] ?? new byte[0]); break;
                }
                text.Append("\r\n");
            }
            foreach (string sub in key.GetSubKeyNames())
            {
                // Subkeys are written depth-first after the parent's values, and one that cannot
                // be opened is left out.
                using (RegistryKey child = key.OpenSubKey(sub)) { if (child != null) { Export(child, wow, text); } }
            }
        }

        static string Quote(string value)
        {
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled: a"b\c becomes "a\"b\\c".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        static void Hex(StringBuilder text, string prefix, byte[] bytes)
        {
            // Bytes are written as lowercase two-digit hex on one line, with no continuation
            // breaks.
            text.Append(prefix).Append(string.Join(",", bytes.Select(b => b.ToString("x2")).ToArray()));
        }
    }
}
