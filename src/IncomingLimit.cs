/*
 * Holds plain data for incoming-connection limits, a set of configuration options, and permission
 * entries. IncomingLimit builds a finding by joining its What and Effect texts, and picks fix text
 * by UI variant. It appends one fixed extra sentence to the fix text whenever Reset has any
 * entries. IncomingConfig wraps an ordinal, case-sensitive option dictionary with a lookup that
 * returns null when a key is absent.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal sealed class IncomingLimit
    {
        internal string Id;
        internal string Title;
        internal string What;
        internal string Effect;
        internal string Fix64;
        internal string Fix32;
        internal DiagnosticLevel Level;
        internal readonly Dictionary<string, string> Reset = new Dictionary<string, string>();

        /// <summary>
        /// Joined with a single space; a null part adds nothing, since string concatenation treats
        /// null as empty.
        /// </summary>
        internal string Finding { get { return What + " " + Effect; } }

        /// <summary>
        /// Flutter64 returns Fix64 and Sciter32 returns Fix32; any other value returns both, each
        /// behind its own fixed label and separated by CRLF. The extra text is empty when Reset has
        /// no entries.
        /// </summary>
        internal string Fix(IncomingUi ui)
        {
            string extra = Reset.Count > 0 ? "\r\nیا در همین ابزار: «ابزارها ← بازگرداندن محدودیت\u200Cهای اتصال ورودی به پیش\u200Cفرض» (با پشتیبان از تنظیمات)." : "";
            switch (ui)
            {
                case IncomingUi.Flutter64: return Fix64 + extra;
                case IncomingUi.Sciter32: return Fix32 + extra;
                default: return "در نسخهٔ ۶۴ بیتی: " + Fix64 + "\r\nدر نسخهٔ ۳۲ بیتی: " + Fix32 + extra;
            }
        }
    }

    internal sealed class IncomingConfig
    {
        internal readonly Dictionary<string, string> Options =
            new Dictionary<string, string>(StringComparer.Ordinal);
        internal bool? PermanentPassword;
        internal string Source = "";

        /// <summary>
        /// Returns null for a missing key; use Has to tell a stored null value apart from an absent
        /// key.
        /// </summary>
        internal string Get(string key)
        {
            string v;
            return Options.TryGetValue(key, out v) ? v : null;
        }

        internal bool Has(string key) { return Options.ContainsKey(key); }
    }

    internal sealed class IncomingPermission
    {
        internal string Key;
        internal string Label;
        internal string Effect;
        internal IncomingPermission(string key, string label, string effect)
        { Key = key; Label = label; Effect = effect; }
    }
}
