/*
 * Reads the tail of a Windows Installer log, condenses it into an MsiLogFacts record, and turns
 * those facts into Persian diagnostics. ReadText loads at most the last 8 MB of the log, and Strip
 * flattens those bytes to text. Analyze counts remote custom-action invocations and 1157 codes
 * only in the text WithoutNested returns. It searches the full text for Error 1723, the failing
 * action and the first four-digit error. HelperBlocked and HelperBlockedHint judge whether the
 * installer helper was stopped, and ErrorName merges the msiexec exit code with the same facts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    // تحلیل لاگ Windows Installer؛ حداکثر ۸ مگابایت انتهایی لاگ خوانده می‌شود.
    internal static class MilelixMsiLogVerdict
    {
        // رشته‌های استاندارد Windows Installer: اجرای اقدام سفارشی راه دور، کد 1157 برای
        // همان اقدام، و Error 1723. شمارش اقدام‌ها و کدهای 1157 فقط در بخش اصلی نصب،
        // بیرون از بلوک‌های تودرتوی «*** Product: {guid}» انجام می‌شود.
        private static readonly Regex Invoked = new Regex(
            @"Invoking remote custom action\. DLL:",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// The trailing word boundary keeps a code such as 11570 from being counted.
        /// </summary>
        private static readonly Regex Code1157 = new Regex(
            @"CustomAction \S+ returned actual error code 1157\b",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// The lazy run of non-newline characters keeps the Action name on the same line as the
        /// Error 1723 text.
        /// </summary>
        private static readonly Regex Failed1723 = new Regex(
            @"Error 1723\.[^\r\n]*?\bAction (?<a>[A-Za-z0-9_.]+)",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Needs line start, whitespace or a colon before Error and exactly four digits plus a dot,
        /// so "MyError 1234." does not match; Multiline lets ^ match at each line start.
        /// </summary>
        private static readonly Regex AnyError = new Regex(
            @"(?:^|[\s:])Error (?<n>[0-9]{4})\.",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
        /// <summary>
        /// Used only when no Error 1723 line names an action; it needs an opening parenthesis after
        /// the numeric code.
        /// </summary>
        private static readonly Regex FailedCa = new Regex(
            @"CustomAction (?<a>\S+) returned actual error code [0-9]+ \(",
            RegexOptions.CultureInvariant);
        // شروع هر بلوک تودرتو: خطی که فقط «*** Product: {guid}» دارد.
        private static readonly Regex NestedStart = new Regex(
            @"^\s*\*+ Product: \{[0-9A-Fa-f\-]{36}\}\s*$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Null or empty text returns facts with Read left false and every count at its default.
        /// </summary>
        internal static MsiLogFacts Analyze(string text)
        {
            MsiLogFacts facts = new MsiLogFacts();
            if (string.IsNullOrEmpty(text))
            {
                return facts;
            }
            facts.Read = true;
            // Counting runs on the text without nested product blocks, while the 1723,
            // failed-action and first-error searches below use the full log.
            string outer = WithoutNested(text);
            facts.DllActions = Invoked.Matches(outer).Count;
            facts.Dll1157 = Code1157.Matches(outer).Count;
            Match error1723 = Failed1723.Match(text);
            // The plain Contains check sets Error1723 even when no Action name follows on that
            // line; in that case FailedAction comes from FailedCa instead.
            facts.Error1723 = error1723.Success || text.Contains("Error 1723.");
            if (error1723.Success)
            {
                facts.FailedAction = error1723.Groups["a"].Value;
            }
            else
            {
                Match failedCustomAction = FailedCa.Match(text);
                if (failedCustomAction.Success)
                {
                    facts.FailedAction = failedCustomAction.Groups["a"].Value;
                }
            }
            Match firstError = AnyError.Match(text);
            if (firstError.Success)
            {
                // The group always holds exactly four ASCII digits, so parsing cannot fail or
                // overflow.
                facts.FirstError = int.Parse(
                    firstError.Groups["n"].Value, CultureInfo.InvariantCulture);
            }
            return facts;
        }

        // متن لاگ بدون بلوک‌های تودرتوی *** Product … *** که با خطوط Property(N) پایان می‌یابند؛
        // بلوکی که تا پایان لاگ به Property(N) نرسد نگه داشته می‌شود.
        internal static string WithoutNested(string text)
        {
            // If no Property(N): line exists, no block can ever close, so the text is returned
            // unchanged; null becomes an empty string.
            if (string.IsNullOrEmpty(text) ||
                text.IndexOf("Property(N):", StringComparison.Ordinal) < 0)
            {
                return text ?? "";
            }
            StringBuilder outer = new StringBuilder(text.Length);
            StringBuilder block = new StringBuilder();
            // inBlock means lines are being buffered for a nested block; peeking means that block
            // has reached its Property(N) lines and the next other line ends it.
            bool inBlock = false;
            bool peeking = false;
            // Each line, including the last one, gets a '\n' appended, so "a\nb" comes back as
            // "a\nb\n".
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (!inBlock)
                {
                    if (NestedStart.IsMatch(line))
                    {
                        inBlock = true;
                        peeking = false;
                        block.Length = 0;
                        block.Append(raw).Append('\n');
                    }
                    else
                    {
                        outer.Append(raw).Append('\n');
                    }
                }
                else if (line.StartsWith("Property(N):", StringComparison.Ordinal))
                {
                    peeking = true;
                    block.Append(raw).Append('\n');
                }
                else if (peeking)
                {
                    // The line that ends a block goes to the output, unless it opens another
                    // nested block right away. Example: x, a Product line, y, Property(N): P=1,
                    // then z yields "x\nz\n".
                    inBlock = false;
                    if (NestedStart.IsMatch(line))
                    {
                        inBlock = true;
                        peeking = false;
                        block.Length = 0;
                        block.Append(raw).Append('\n');
                    }
                    else
                    {
                        outer.Append(raw).Append('\n');
                    }
                }
                else
                {
                    // Block lines are held back, not written, until it is known whether a
                    // Property(N) line closes the block.
                    block.Append(raw).Append('\n');
                }
            }
            // A block that never reached Property(N) is restored to the output. A block whose
            // Property(N) lines run to the end of the log is dropped.
            if (inBlock && !peeking)
            {
                outer.Append(block.ToString());
            }
            return outer.ToString();
        }

        // مسدود شدن فایل کمکی: همهٔ اقدام‌های اجراشده کد 1157 گرفته‌اند، یا بدون هیچ اقدام
        // ثبت‌شده کد 1157 همراه با Error 1723 آمده است.
        internal static bool HelperBlocked(MsiLogFacts facts)
        {
            // Examples: 3 actions and three 1157 codes give true; 3 actions and two codes give
            // false; no actions, one code and Error 1723 give true.
            if (facts == null || facts.Dll1157 == 0)
            {
                return false;
            }
            if (facts.DllActions <= 0)
            {
                return facts.Error1723;
            }
            return facts.Dll1157 >= facts.DllActions;
        }

        internal static string HelperBlockedHint(MsiLogFacts facts)
        {
            // Max covers a DllActions of zero or below Dll1157. facts must not be null.
            return "علت احتمالی: آنتی‌ویروس یا خرابی Windows Installer جلوی اجرای فایل کمکی نصب‌کنندهٔ درسان‌دسک را گرفته است (هیچ‌کدام از "
                + Math.Max(facts.DllActions, facts.Dll1157) + " اقدام کمکی نصب‌کننده اجرا نشد؛ کد 1157"
                + (facts.Error1723 ? "، خطای 1723" : "") + "). راه حل: آنتی‌ویروس را موقتاً خاموش کنید و همین ابزار را دوباره اجرا کنید؛ پس از پایان نصب، آنتی‌ویروس را دوباره روشن کنید.";
        }

        // متن خطای نصب: کد خروج msiexec با معنای آن و، در صورت وجود، خطای 1723 یا اولین خطا
        // همراه با اقدام شکست‌خورده.
        internal static string ErrorName(int code, MsiLogFacts facts)
        {
            // When InstallerExitMeaning returns null, only the bare exit code is shown.
            string named = MilelixDeskUpdater.InstallerExitMeaning(code);
            StringBuilder sb = new StringBuilder(
                "کد خروج msiexec " + code + (named == null ? "" : " (" + named + ")"));
            // Error 1723 takes precedence, so FirstError is reported only when 1723 is absent; the
            // two never both appear.
            if (facts != null && facts.Error1723)
            {
                sb.Append("؛ خطای 1723 (فایل کمکی نصب‌کننده اجرا نشد"
                    + (string.IsNullOrEmpty(facts.FailedAction) ? "" : "، اقدام " + facts.FailedAction)
                    + ")");
            }
            else if (facts != null && facts.FirstError.HasValue)
            {
                sb.Append("؛ خطای " + facts.FirstError.Value
                    + (string.IsNullOrEmpty(facts.FailedAction) ? "" : " (اقدام " + facts.FailedAction + ")"));
            }
            // The 1157 count is appended on its own, whichever error branch ran above.
            if (facts != null && facts.Dll1157 > 0)
            {
                sb.Append("؛ کد 1157 در " + facts.Dll1157 + " اقدام کمکی");
            }
            return sb.ToString();
        }

        // ۸ مگابایتِ انتهایی لاگ.
        internal static string ReadText(string path)
        {
            // Any exception, such as denied access, yields null, the same as a missing path.
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return null;
                }
                byte[] data;
                // The ReadWrite and Delete sharing flags let the log be opened while another
                // process still writes to it or deletes it.
                using (FileStream fs = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Example: a 20 MB log is read from the 12 MB mark onward; a 1 KB log is read
                    // whole.
                    long len = Math.Min(fs.Length, 8L * 1024 * 1024);
                    fs.Position = fs.Length - len;
                    data = new byte[len];
                    int off = 0;
                    while (off < data.Length)
                    {
                        int read = fs.Read(data, off, data.Length - off);
                        // A zero-length read stops the loop early, leaving the rest of the buffer
                        // as zero bytes, which Strip then removes.
                        if (read <= 0)
                        {
                            break;
                        }
                        off += read;
                    }
                }
                return Strip(data);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // بایت‌های صفر (مثلاً در لاگ UTF-16) حذف می‌شوند و بقیه هر کدام یک نویسه می‌شوند.
        internal static string Strip(byte[] data)
        {
            // Capacity is half the byte count because UTF-16 logs lose every zero byte.
            StringBuilder sb = new StringBuilder(data.Length / 2 + 16);
            foreach (byte b in data)
            {
                if (b != 0)
                {
                    // Each byte maps directly to one char, so ASCII in UTF-8 or UTF-16 comes
                    // through as is, while non-ASCII bytes become single Latin-1-range characters
                    // rather than decoded text.
                    sb.Append((char)b);
                }
            }
            return sb.ToString();
        }
    }
}
