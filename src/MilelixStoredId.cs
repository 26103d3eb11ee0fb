/*
 * Extracts this machine's stored identifier from TOML-like config files, reading only the
 * top-level enc_id or id entries, and decrypts the enc_id form with a key from
 * MilelixAppConfig.MachineKey. Read tries every service config file and keeps the ID from the file
 * written most recently, falling back to the per-user config only when none yields one. Every file
 * and decryption failure is logged or mapped to null instead of thrown, so callers see either a
 * valid ID or null.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Chaos.NaCl;

namespace PrilaVia
{
    // The stored identifier from the top-level "enc_id" or "id" entry of a config file,
    // before its first section header. "enc_id" wins over "id"; null when nothing valid
    // is stored.
    internal static class MilelixStoredId
    {
        private static readonly Regex Header = new Regex(
            @"^[ \t]*\[", RegexOptions.Multiline | RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts only single- or double-quoted values, with optional spaces and a trailing CR; an
        /// unquoted value such as id = abc is not matched.
        /// </summary>
        private static readonly Regex Line = new Regex(
            @"^[ \t]*(enc_id|id)[ \t]*=[ \t]*(?:'([^'\r\n]*)'|""([^""\r\n]*)"")[ \t]*\r?$",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
        /// <summary>
        /// An accepted ID is 3 to 32 characters of ASCII letters, digits, underscore or hyphen.
        /// </summary>
        private static readonly Regex Valid = new Regex(
            @"\A[0-9A-Za-z_\-]{3,32}\z", RegexOptions.CultureInvariant);

        internal static string FromToml(string toml, byte[] key)
        {
            if (string.IsNullOrEmpty(toml)) return null;
            Match header = Header.Match(toml);
            // Only text before the first section header is scanned. For example, with "id =
            // 'ab1'", then "[options]", then "id = 'zz9'", the result is ab1.
            string config = header.Success ? toml.Substring(0, header.Index) : toml;
            string id = null, encrypted = null;
            // A later line with the same key overwrites an earlier one, so the last match wins.
            foreach (Match match in Line.Matches(config))
            {
                string value = (match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value).Trim();
                if (match.Groups[1].Value == "id") id = value;
                else encrypted = value;
            }
            // When enc_id is present, a failed decryption returns null; there is no fallback to
            // the id entry.
            if (!string.IsNullOrEmpty(encrypted)) return Decrypt(encrypted, key);
            return string.IsNullOrEmpty(id) || !Valid.IsMatch(id) ? null : id;
        }

        // null when the value is a broken envelope or decrypts to something that is not a
        // safe identifier. A value without the "00" prefix is returned as it is.
        internal static string Decrypt(string enc, byte[] key)
        {
            if (string.IsNullOrEmpty(enc)) return null;
            // Values without the "00" prefix, and "00" alone, are checked as plain IDs; "00" is
            // too short to pass that check.
            if (enc.Length <= 2 || !enc.StartsWith("00", StringComparison.Ordinal))
                return Valid.IsMatch(enc) ? enc : null;
            if (key == null) return null;
            try
            {
                // Encrypt builds its nonce the same way, so its output decrypts here. TryDecrypt
                // returns null when authentication fails.
                byte[] plain = XSalsa20Poly1305.TryDecrypt(Convert.FromBase64String(enc.Substring(2)), key, new byte[24]);
                if (plain == null) return null;
                // The strict decoder throws on invalid UTF-8, and that exception derives from
                // ArgumentException, so it ends in the null return below.
                string text = new UTF8Encoding(false, true).GetString(plain);
                return Valid.IsMatch(text) ? text : null;
            }
            catch (FormatException) { return null; }
            catch (ArgumentException) { return null; }
        }

        internal static string Encrypt(string id, byte[] key)
        {
            return "00" + Convert.ToBase64String(XSalsa20Poly1305.Encrypt(Encoding.UTF8.GetBytes(id), key, new byte[24]));
        }

        // The identifier across all service config files; when more than one holds a value,
        // the most recently written one wins. Falls back to the user's own config file.
        internal static string Read(Action<string> log)
        {
            log = log ?? (_ => { });
            byte[] key;
            // Without a key, no file is read at all.
            try { key = MilelixAppConfig.MachineKey(); }
            catch (Exception e) { log("Stored ID: " + e.GetBaseException().Message); return null; }

            var found = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<DateTime, string>>();
            foreach (string path in MilelixServiceIdentity.ServiceConfigFiles())
            {
                string id = ReadFile(path, key, log);
                if (id != null) found.Add(new System.Collections.Generic.KeyValuePair<DateTime, string>(SafeTime(path), id));
            }
            if (found.Count > 0)
                return found.OrderByDescending(p => p.Key).First().Value;

            string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MilelixDesk", "config", "MilelixDesk.toml");
            return ReadFile(user, key, log);
        }

        private static string ReadFile(string path, byte[] key, Action<string> log)
        {
            try
            {
                if (!File.Exists(path)) return null;
                bool encrypted;
                string id = FromToml(MilelixAppConfig.Decode(File.ReadAllBytes(path), key, out encrypted), key);
                log("Stored ID: " + path + " -> " + (id ?? "none") + (encrypted ? " (encrypted file)" : ""));
                return id;
            }
            catch (Exception e) { log("Stored ID: " + path + " unreadable: " + e.GetBaseException().Message); return null; }
        }

        private static DateTime SafeTime(string path)
        {
            try { return File.GetLastWriteTimeUtc(path); }
            catch (Exception) { return DateTime.MinValue; }
        }
    }
}
