using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Chaos.NaCl;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>Reads and writes the client's configuration files: their locations, the machine key, the (optionally encrypted) envelope and single options.</summary>
    internal static class MilelixAppConfig
    {
        /// <summary>The option file's name in each config folder (the main file MilelixDesk.toml sits beside it).</summary>
        internal const string OptionFile = "MilelixDesk2.toml";
        /// <summary>The main config file's name (the one that holds the identity).</summary>
        internal const string MainFile = "MilelixDesk.toml";
        internal const string Table = "options";

        // A table header line, e.g. "[options]" or "[[peers]]"; group 1 is the table name.
        private static readonly Regex Header = new Regex(@"^[ \t]*\[\[?[ \t]*([^\]\r\n]*?)[ \t]*\]\]?[ \t]*(?:#.*)?\r?$",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
        // One "key = value" line: group 1 the key (bare, '...' or "..."), group 2 the value up to the line end.
        private static readonly Regex Entry = new Regex(@"^([ \t]*)([A-Za-z0-9_\-]+|'[^'\r\n]*'|""(?:[^""\\\r\n]|\\.)*"")[ \t]*=[ \t]*([^\r\n]*?)[ \t]*\r?$",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        /// <summary>Decodes a configuration file's bytes to its text; encrypted tells whether it was in the encrypted envelope.</summary>
        internal static string Decode(byte[] data, byte[] key, out bool encrypted)
        {
            encrypted = false;
            string text = new UTF8Encoding(false, true).GetString(data ?? new byte[0]).TrimStart('\uFEFF');
            string body = text.Trim();
            // The envelope is "00" followed by Base64 only; a TOML text always holds '=' with spaces or line breaks.
            if (body.Length <= 2 || !body.StartsWith("00", StringComparison.Ordinal) || !Regex.IsMatch(body.Substring(2), @"\A[A-Za-z0-9+/]+={0,2}\z"))
            {
                return text;
            }
            byte[] cipher;
            try { cipher = Convert.FromBase64String(body.Substring(2)); }
            catch (FormatException) { return text; }
            if (key == null) throw new InvalidDataException("فایل تنظیمات رمز شده است و کلید رمز در دست نیست.");
            byte[] plain = XSalsa20Poly1305.TryDecrypt(cipher, key, new byte[24]);
            if (plain == null) throw new InvalidDataException("رمز فایل تنظیمات با کلید این رایانه باز نشد.");
            encrypted = true;
            return new UTF8Encoding(false, true).GetString(plain);
        }

        /// <summary>Encodes text back into file bytes, encrypted or plain as the file was read.</summary>
        internal static byte[] Encode(string text, bool encrypted, byte[] key)
        {
            byte[] plain = new UTF8Encoding(false).GetBytes(text ?? "");
            if (!encrypted) return plain;
            if (key == null) throw new InvalidDataException("کلید رمز تنظیمات در دست نیست.");
            // The same envelope MilelixStoredId reads: "00", then Base64 of the box under the zero nonce.
            return Encoding.ASCII.GetBytes("00" + Convert.ToBase64String(XSalsa20Poly1305.Encrypt(plain, key, new byte[24])));
        }

        /// <summary>The value of one option in the config text, or null when it is absent.</summary>
        internal static string GetOption(string text, string key)
        {
            Match entry = FindEntry(text ?? "", key);
            return entry == null ? null : Unquote(entry.Groups[3].Value);
        }

        /// <summary>Returns the text with one option set; changed is false when the text stayed the same.</summary>
        internal static string SetOption(string text, string key, string value, out bool changed)
        {
            text = text ?? "";
            value = value ?? "";
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            string line = KeyText(key) + " = " + Quote(value);
            Match entry = FindEntry(text, key);
            changed = true;
            if (entry != null)
            {
                if (Unquote(entry.Groups[3].Value) == value)
                {
                    changed = false;
                    return text;
                }
                Group old = entry.Groups[3];
                return text.Substring(0, old.Index) + Quote(value) + text.Substring(old.Index + old.Length);
            }
            int start, end;
            if (!TableSpan(text, out start, out end))
            {
                // No options table: it is added at the end, other tables untouched.
                string prefix = text.Length == 0 ? "" : text.TrimEnd('\r', '\n') + newline + newline;
                return prefix + "[" + Table + "]" + newline + line + newline;
            }
            // After the table's last non-blank line, so blank lines before the next header stay where they were.
            string body = text.Substring(start, end - start);
            int keep = body.TrimEnd('\r', '\n', ' ', '\t').Length;
            int at = start + keep;
            return text.Substring(0, at) + newline + line + text.Substring(at);
        }

        // The entry of key inside the options table, or null.
        private static Match FindEntry(string text, string key)
        {
            int start, end;
            if (!TableSpan(text, out start, out end)) return null;
            foreach (Match m in Entry.Matches(text.Substring(0, end), start))
            {
                if (Unquote(m.Groups[2].Value) == key) return m;
            }
            return null;
        }

        // Where the options table's body begins (after its header line) and ends (at the next header or the end).
        private static bool TableSpan(string text, out int start, out int end)
        {
            start = end = -1;
            foreach (Match h in Header.Matches(text))
            {
                if (start >= 0) { end = h.Index; return true; }
                if (!h.Value.TrimStart().StartsWith("[[", StringComparison.Ordinal) && Unquote(h.Groups[1].Value) == Table)
                {
                    start = h.Index + h.Length;
                }
            }
            if (start < 0) return false;
            end = text.Length;
            return true;
        }

        // A TOML key or string value in its plain form: literal '...' as it is, basic "..." with its escapes read.
        private static string Unquote(string raw)
        {
            raw = StripComment(raw ?? "").Trim();
            if (raw.Length >= 2 && raw[0] == '\'' && raw[raw.Length - 1] == '\'') return raw.Substring(1, raw.Length - 2);
            if (raw.Length < 2 || raw[0] != '"' || raw[raw.Length - 1] != '"') return raw;
            StringBuilder s = new StringBuilder();
            for (int i = 1; i < raw.Length - 1; i++)
            {
                char c = raw[i];
                if (c != '\\' || i + 1 >= raw.Length - 1) { s.Append(c); continue; }
                char e = raw[++i];
                switch (e)
                {
                    case 'n': s.Append('\n'); break;
                    case 't': s.Append('\t'); break;
                    case 'r': s.Append('\r'); break;
                    case 'b': s.Append('\b'); break;
                    case 'f': s.Append('\f'); break;
                    case 'u':
                    case 'U':
                        int n = e == 'u' ? 4 : 8;
                        if (i + n < raw.Length)
                        {
                            s.Append(char.ConvertFromUtf32(Convert.ToInt32(raw.Substring(i + 1, n), 16)));
                            i += n;
                        }
                        break;
                    default: s.Append(e); break;
                }
            }
            return s.ToString();
        }

        // A trailing "# comment" after a closed value; a '#' inside quotes stays.
        private static string StripComment(string raw)
        {
            char quote = '\0';
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (quote == '\0' && (c == '\'' || c == '"')) quote = c;
                else if (quote == '"' && c == '\\') i++;
                else if (c == quote) quote = '\0';
                else if (quote == '\0' && c == '#') return raw.Substring(0, i);
            }
            return raw;
        }

        private static string Quote(string value)
        {
            if (value.IndexOfAny(new[] { '\'', '\r', '\n' }) < 0) return "'" + value + "'";
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }

        private static string KeyText(string key)
        {
            return Regex.IsMatch(key ?? "", @"\A[A-Za-z0-9_\-]+\z") ? key : Quote(key ?? "");
        }

        /// <summary>Every service and user configuration file of the client on this computer.</summary>
        internal static List<AppConfigLocation> SystemLocations()
        {
            List<AppConfigLocation> list = new List<AppConfigLocation>();
            // The service runs as LocalService (its profile under ServiceProfiles) or as SYSTEM (the
            // system profile); a 32-bit copy of the system profile lives under SysWOW64.
            string[] service = MilelixDataFiles.ServiceRoamingFolders();
            string[] labels = { "سرویس (LocalService)", "سرویس (SYSTEM)", "سرویس (SYSTEM، ۳۲ بیتی)" };
            for (int i = 0; i < service.Length; i++) Add(list, service[i], labels[i], true);
            string user = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrEmpty(user)) Add(list, user, "کاربر", false);
            return list;
        }

        // Only files that exist are listed; the same file seen through two paths is listed once.
        private static void Add(List<AppConfigLocation> list, string roaming, string label, bool service)
        {
            string path = Path.Combine(MilelixDataFiles.DataFolder(roaming), MilelixDataFiles.ConfigSubfolder, OptionFile);
            if (!File.Exists(path)) return;
            string full = Path.GetFullPath(path);
            if (list.Exists(l => string.Equals(Path.GetFullPath(l.Path), full, StringComparison.OrdinalIgnoreCase))) return;
            list.Add(new AppConfigLocation { Path = path, Label = label, Service = service });
        }

        /// <summary>The key the client encrypts its configuration with on this machine.</summary>
        internal static byte[] MachineKey()
        {
            // SHA-256 of the machine's MachineGuid, read from the 64-bit view so a 32-bit process sees the real value.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey crypto = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string guid = crypto == null ? null : crypto.GetValue("MachineGuid") as string;
                if (string.IsNullOrWhiteSpace(guid))
                {
                    throw new InvalidOperationException(@"MachineGuid not readable (HKLM\SOFTWARE\Microsoft\Cryptography)");
                }
                using (SHA256 sha = SHA256.Create())
                {
                    return sha.ComputeHash(Encoding.UTF8.GetBytes(guid.Trim()));
                }
            }
        }
    }
}
