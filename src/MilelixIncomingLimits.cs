/*
 * Reads the client's option files, reports the settings that restrict incoming connections, and
 * can reset those settings to empty. Detect and Reset both start with ReadKey and ReadCopies,
 * which decode each listed file into a Copy. Primary then picks the copy that stands for all of
 * them, a readable service file before a readable user file. Limits turns one file's options,
 * which Config gathers for the keys in Keys, into IncomingLimit entries whose Reset maps each key
 * to clear. Reset backs up the affected files, sends the empty values through the client program
 * when it can be found, waits for the files to change, writes any file that still holds limits
 * directly, and reads everything again to choose the outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>Finds the incoming-connection limits stored in the client's settings and resets them to their defaults.</summary>
    internal static class MilelixIncomingLimits
    {
        /// <summary>The permissions of the incoming session; "N" turns one off, absent or empty means on.</summary>
        internal static readonly IncomingPermission[] Permissions =
        {
            new IncomingPermission("enable-keyboard", "موس و صفحه\u200Cکلید", "طرف مقابل نمی\u200Cتواند با موس و صفحه\u200Cکلید روی این رایانه کار کند و فقط صفحه را می\u200Cبیند."),
            new IncomingPermission("enable-clipboard", "کلیپ\u200Cبورد", "کپی و چسباندن متن بین دو رایانه کار نمی\u200Cکند."),
            new IncomingPermission("enable-file-transfer", "انتقال فایل", "فرستادن و گرفتن فایل در اتصال به این رایانه ممکن نیست."),
            new IncomingPermission("enable-audio", "صدا", "صدای این رایانه به طرف مقابل نمی\u200Cرسد."),
            new IncomingPermission("enable-remote-restart", "راه\u200Cاندازی دوباره از راه دور", "طرف مقابل نمی\u200Cتواند این رایانه را از راه دور دوباره راه\u200Cاندازی کند و بعد از آن دوباره وصل شود."),
            new IncomingPermission("enable-record-session", "ضبط جلسه", "طرف مقابل نمی\u200Cتواند جلسه را ضبط کند."),
            new IncomingPermission("enable-tunnel", "تونل TCP", "تونل TCP به درگاه\u200Cهای این رایانه بسته است.")
        };

        /// <summary>The limits the settings may hold, as Detect reports them (config → the limits it sets).</summary>
        internal static List<IncomingLimit> Limits(IncomingConfig config)
        {
            // Checks run in a fixed order: approve mode, verification method, access mode, the
            // permissions in array order, whitelist, then the window-open option. The returned
            // list follows that order, so titles and dialog facts appear in it too.
            List<IncomingLimit> found = new List<IncomingLimit>();
            string approve = config.Get("approve-mode");
            // Only the exact values "click" and "password" add a limit. Any other value, including
            // an absent one, adds nothing; unlike the permission checks there is no trimming and
            // no case folding.
            if (approve == "click")
            {
                found.Add(Limit("approve-mode", "فقط با پذیرش روی صفحه", "روش پذیرش اتصال روی «فقط با کلیک» است.",
                    "اتصال فقط وقتی برقرار می\u200Cشود که کسی پشت این رایانه «پذیرفتن» را بزند؛ با رمز و بدون حضور کاربر نمی\u200Cشود وصل شد.",
                    "«پذیرش با رمز و کلیک» را در «تنظیمات ← امنیت ← روش پذیرش» انتخاب کنید.", "از منوی کنار شناسه «پذیرش با رمز و کلیک» را انتخاب کنید.", "approve-mode"));
            }
            else if (approve == "password")
            {
                found.Add(Limit("approve-mode", "فقط با رمز", "روش پذیرش اتصال روی «فقط با رمز» است.",
                    "پنجرهٔ پذیرش برای کاربرِ پشت این رایانه باز نمی\u200Cشود و بدون رمز کسی نمی\u200Cتواند وصل شود.",
                    "«پذیرش با رمز و کلیک» را در «تنظیمات ← امنیت ← روش پذیرش» انتخاب کنید.", "از منوی کنار شناسه «پذیرش با رمز و کلیک» را انتخاب کنید.", "approve-mode"));
            }
            string method = config.Get("verification-method");
            if (method == "use-permanent-password")
            {
                // none is true only when PermanentPassword is false. When it is null, because the
                // main file could not be read, the password counts as possibly set and the limit
                // stays at Info.
                bool none = config.PermanentPassword == false;
                IncomingLimit limit = Limit("verification-method", "فقط رمز دائمی", "فقط رمز دائمی پذیرفته می\u200Cشود و رمز یک\u200Cبارمصرفِ روی صفحه کار نمی\u200Cکند.",
                    none ? "رمز دائمی هم تنظیم نشده است؛ پس با رمز هیچ\u200Cکس نمی\u200Cتواند به این رایانه وصل شود."
                         : "کسی که رمز یک\u200Cبارمصرف را از روی صفحه می\u200Cخواند نمی\u200Cتواند وصل شود.",
                    "در «تنظیمات ← امنیت ← رمز» گزینهٔ «هر دو رمز» را انتخاب کنید.", "از منوی کنار رمز «هر دو رمز» را انتخاب کنید.", "verification-method");
                // The raised level makes Question mark this fact as highlighted, since no password
                // at all means nobody can connect with a password.
                if (none) limit.Level = DiagnosticLevel.Warning;
                found.Add(limit);
            }
            else if (method == "use-temporary-password")
            {
                found.Add(Limit("verification-method", "فقط رمز یک\u200Cبارمصرف", "فقط رمز یک\u200Cبارمصرف پذیرفته می\u200Cشود و رمز دائمی کار نمی\u200Cکند.",
                    "دسترسی بدون حضور کاربر (با رمز دائمی) ممکن نیست.",
                    "در «تنظیمات ← امنیت ← رمز» گزینهٔ «هر دو رمز» را انتخاب کنید.", "از منوی کنار رمز «هر دو رمز» را انتخاب کنید.", "verification-method"));
            }
            if (config.Get("access-mode") == "view")
            {
                found.Add(Limit("access-mode", "فقط مشاهده", "سطح دسترسی اتصال ورودی روی «فقط مشاهده» است.",
                    "طرف مقابل صفحه را می\u200Cبیند ولی نمی\u200Cتواند کاری روی این رایانه انجام دهد.",
                    "در «تنظیمات ← امنیت ← دسترسی\u200Cها» حالت «سفارشی» یا «کامل» را انتخاب کنید.", "در «منوی کنار شناسه ← امنیت» دسترسی کامل را انتخاب کنید.", "access-mode"));
            }
            foreach (IncomingPermission p in Permissions)
            {
                // A permission counts as off only when its value, trimmed, equals N ignoring case.
                // For example " n " counts, while "no", "" or an absent key leave it on.
                if (!string.Equals((config.Get(p.Key) ?? "").Trim(), "N", StringComparison.OrdinalIgnoreCase)) continue;
                found.Add(Limit(p.Key, "دسترسی «" + p.Label + "» خاموش", "دسترسی «" + p.Label + "» برای اتصال ورودی خاموش است.", p.Effect,
                    "در «تنظیمات ← امنیت ← دسترسی\u200Cها» گزینهٔ «" + p.Label + "» را روشن کنید.", "در «منوی کنار شناسه ← امنیت» گزینهٔ «" + p.Label + "» را روشن کنید.", p.Key));
            }
            // The trimmed value is the one shown in the message; inner commas stay in it.
            string whitelist = (config.Get("whitelist") ?? "").Trim();
            // A value made only of commas and spaces, such as ", ,", trims to nothing and is
            // treated as no whitelist.
            if (whitelist.Trim(',', ' ').Length > 0)
            {
                found.Add(Limit("whitelist", "فهرست IP مجاز", "فقط از این نشانی\u200Cها می\u200Cشود وصل شد: " + whitelist + ".",
                    "اتصال از هر نشانی دیگر (مثلاً اینترنت خانه یا همراه) پذیرفته نمی\u200Cشود.",
                    "در «تنظیمات ← امنیت» فهرست «IP مجاز» را خالی یا خاموش کنید.", "در «منوی کنار شناسه ← امنیت ← IP مجاز» فهرست را خالی کنید.", "whitelist"));
            }
            // Only "Y" (trimmed, any case) turns this limit on; any other value or an absent key
            // leaves it off.
            if (string.Equals((config.Get("allow-only-conn-window-open") ?? "").Trim(), "Y", StringComparison.OrdinalIgnoreCase))
            {
                found.Add(Limit("allow-only-conn-window-open", "فقط با پنجرهٔ باز", "اتصال فقط وقتی پذیرفته می\u200Cشود که پنجرهٔ درسان\u200Cدسک باز باشد.",
                    "وقتی پنجره بسته است (مثلاً بعد از راه\u200Cاندازی دوبارهٔ رایانه) کسی نمی\u200Cتواند وصل شود.",
                    "در «تنظیمات ← امنیت» گزینهٔ «فقط وقتی پنجره باز است» را خاموش کنید.", "این گزینه در نسخهٔ ۳۲ بیتی نیست؛ با همین ابزار به پیش\u200Cفرض برگردانید.", "allow-only-conn-window-open"));
            }
            return found;
        }

        // One limit; each reset key goes back to "" (the client's default for every key above).
        private static IncomingLimit Limit(string id, string title, string what, string effect, string fix64, string fix32, params string[] reset)
        {
            // Every limit starts at Info; callers such as the verification check raise it
            // afterwards.
            IncomingLimit limit = new IncomingLimit { Id = id, Title = title, What = what, Effect = effect, Fix64 = fix64, Fix32 = fix32, Level = DiagnosticLevel.Info };
            // Every call in Limits passes the limit's own id as its single reset key, so each
            // limit clears exactly the option it reports.
            foreach (string key in reset) limit.Reset[key] = "";
            return limit;
        }

        /// <summary>Every option key the limits read.</summary>
        internal static IEnumerable<string> Keys
        {
            get
            {
                // Five fixed keys plus the seven permission keys, twelve in all; Config reads
                // exactly these and no others.
                return new[] { "approve-mode", "verification-method", "access-mode", "whitelist", "allow-only-conn-window-open" }
                    .Concat(Permissions.Select(p => p.Key));
            }
        }

        /// <summary>The options of one config text that the limits read.</summary>
        internal static IncomingConfig Config(string text, string source)
        {
            // A null source is stored as empty; Reset passes null when it only needs the limits
            // and not the source.
            IncomingConfig config = new IncomingConfig { Source = source ?? "" };
            foreach (string key in Keys)
            {
                string value = MilelixAppConfig.GetOption(text, key);
                // Keys missing from the text are left out of Options instead of being stored as
                // null.
                if (value != null) config.Options[key] = value;
            }
            return config;
        }

        /// <summary>Every configuration file with its text, or the reason it could not be read.</summary>
        internal static List<Copy> ReadCopies(IEchoOps ops, byte[] key)
        {
            List<Copy> copies = new List<Copy>();
            // A null location list is treated as no files, which gives an empty result.
            foreach (AppConfigLocation location in ops.Locations() ?? new List<AppConfigLocation>())
            {
                Copy copy = new Copy { Location = location };
                try
                {
                    // Without the key a plain file is still read; an encrypted one fails in Decode.
                    bool encrypted;
                    // If Decode or Read throws, Text stays null and Encrypted stays false; only
                    // Error records the failure.
                    copy.Text = MilelixAppConfig.Decode(ops.Read(location.Path), key, out encrypted);
                    copy.Encrypted = encrypted;
                }
                catch (Exception error)
                {
                    // Setting Error is what makes Readable false for this copy, so later steps
                    // skip it.
                    copy.Error = error.GetBaseException().Message;
                }
                // For a readable copy the log gives its form and length; otherwise it gives the
                // error.
                ops.Log("Config " + location.Path + " (" + (location.Service ? "service" : "user") + "): "
                    + (copy.Readable ? (copy.Encrypted ? "encrypted" : "plain") + ", " + copy.Text.Length + " chars" : "unreadable: " + copy.Error));
                copies.Add(copy);
            }
            return copies;
        }

        /// <summary>The copy whose values stand for all of them (the service file first), or null.</summary>
        internal static Copy Primary(IList<Copy> copies)
        {
            if (copies == null) return null;
            // Unreadable copies are never chosen. For example, a readable user file and an
            // unreadable service file give the user file; nothing readable gives null.
            return copies.FirstOrDefault(c => c.Readable && c.Location.Service) ?? copies.FirstOrDefault(c => c.Readable);
        }

        /// <summary>Reads the settings and lists the limits they set on incoming connections.</summary>
        internal static IncomingDetection Detect(IIncomingOps ops)
        {
            IncomingDetection detection = new IncomingDetection();
            byte[] key = ReadKey(ops);
            Copy primary = Primary(ReadCopies(ops, key));
            // With no readable file, the detection comes back without From and without Limits
            // being set here.
            if (primary == null) return detection;
            detection.From = Config(primary.Text, primary.Location.Path);
            // This must come before Limits, because the verification-method check reads
            // PermanentPassword to decide the level.
            detection.From.PermanentPassword = PermanentPassword(ops, primary.Location.Path, key);
            detection.Limits = Limits(detection.From);
            foreach (IncomingLimit limit in detection.Limits)
            {
                ops.Log("Incoming limit " + limit.Id + " in " + primary.Location.Path + ": " + limit.What);
            }
            return detection;
        }

        /// <summary>
        /// Whether a permanent password is set: a non-empty top-level "password" in the main config
        /// file beside the option file; null when that file cannot be read.
        /// </summary>
        private static bool? PermanentPassword(IEchoOps ops, string optionFile, byte[] key)
        {
            try
            {
                // The main file is taken from the same folder as the option file that was read.
                string main = Path.Combine(Path.GetDirectoryName(optionFile), MilelixAppConfig.MainFile);
                bool encrypted;
                string text = MilelixAppConfig.Decode(ops.Read(main), key, out encrypted);
                // The first line that starts with "[" opens the first section. Only the text
                // before it counts as top level, so a password inside a later section is ignored.
                Match header = Regex.Match(text, @"^[ \t]*\[", RegexOptions.Multiline);
                // Only a single- or double-quoted value on one line matches; an unquoted value
                // does not match and gives false.
                Match password = Regex.Match(header.Success ? text.Substring(0, header.Index) : text,
                    @"^[ \t]*password[ \t]*=[ \t]*(?:'([^'\r\n]*)'|""([^""\r\n]*)"")", RegexOptions.Multiline);
                // For example, password = 'abc' gives true, while password = '' or '   ' gives
                // false after trimming.
                return password.Success && (password.Groups[1].Value + password.Groups[2].Value).Trim().Length > 0;
            }
            catch (Exception error)
            {
                // null here means unknown; Limits does not treat it as a missing password.
                ops.Log("Permanent password not determined: " + error.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>The confirmation asked before the given limits are reset.</summary>
        internal static MilelixDialogModel Question(IList<IncomingLimit> limits)
        {
            // Details has one line per limit in the form title, finding, and the reset keys in
            // brackets.
            MilelixDialogModel model = new MilelixDialogModel
            {
                Title = "بازگرداندن محدودیت\u200Cهای اتصال ورودی",
                Tone = DialogTone.Warning,
                Confirmation = true,
                PrimaryText = "بازگرداندن به پیش\u200Cفرض",
                CancelText = "انصراف",
                Summary = "در تنظیمات درسان\u200Cدسک این محدودیت\u200Cها برای اتصال به این رایانه هست. اگر عمداً گذاشته شده\u200Cاند (مثلاً برای امنیت)، «انصراف» را بزنید.",
                Notice = "پیش از تغییر از فایل\u200Cهای تنظیمات پشتیبان گرفته می\u200Cشود. رمزها و شناسه تغییر نمی\u200Cکنند.",
                Details = string.Join("\r\n", limits.Select(l => l.Title + ": " + l.Finding + " [" + string.Join(", ", l.Reset.Keys.ToArray()) + "]").ToArray())
            };
            foreach (IncomingLimit limit in limits)
            {
                // The third argument marks facts whose level was raised above Info, such as the
                // missing permanent password.
                model.Facts.Add(new DialogFact(limit.Title, limit.What, limit.Level != DiagnosticLevel.Info));
            }
            return model;
        }

        /// <summary>Resets the limits to their defaults after a backup and reads the files back to decide.</summary>
        internal static ExtraOutcome Reset(IIncomingOps ops)
        {
            // A failed key read gives null. Plain files are still read with it, and encrypted ones
            // become unreadable copies.
            byte[] key = ReadKey(ops);
            List<Copy> copies = ReadCopies(ops, key);
            // A copy needs the reset while it sets any limit with keys to reset.
            Func<Copy, Dictionary<string, string>> resets = c =>
            {
                // This merges the reset pairs of every limit in the copy. Every value is empty, so
                // a repeated key cannot conflict.
                Dictionary<string, string> all = new Dictionary<string, string>(StringComparer.Ordinal);
                // Unreadable copies return an empty map, so they never count as needing a reset
                // and are never written.
                if (!c.Readable) return all;
                foreach (IncomingLimit limit in Limits(Config(c.Text, c.Location.Path)))
                    foreach (KeyValuePair<string, string> pair in limit.Reset) all[pair.Key] = pair.Value;
                return all;
            };
            List<Copy> needing = copies.Where(c => resets(c).Count > 0).ToList();
            if (needing.Count == 0)
            {
                // Nothing to change: Ok when at least one copy was read, Attention when none could
                // be read.
                return new ExtraOutcome
                {
                    State = copies.Any(c => c.Readable) ? ExtraState.Ok : ExtraState.Attention,
                    Message = copies.Any(c => c.Readable) ? "محدودیتی برای اتصال ورودی در تنظیمات نیست؛ چیزی تغییر نکرد."
                        : "تنظیمات درسان\u200Cدسک خوانده نشد؛ چیزی تغییر نکرد."
                };
            }
            // Administrator rights are required only after limits were found, so a clean system
            // gets no elevation message.
            if (!ops.Administrator)
            {
                return new ExtraOutcome { State = ExtraState.Attention, Message = "برای بازگرداندن محدودیت\u200Cها ابزار را با دسترسی مدیر اجرا کنید. چیزی تغییر نکرد." };
            }
            string backup;
            // The backup covers only the copies that need the reset. If it fails, the method
            // returns before anything is changed.
            try { backup = ops.Backup(needing.Select(c => c.Location).ToList()); }
            catch (Exception e)
            {
                return new ExtraOutcome { State = ExtraState.Attention, Message = "پشتیبان تنظیمات ساخته نشد (" + e.GetBaseException().Message + ")؛ برای امنیت چیزی تغییر نکرد." };
            }
            ops.Log("Incoming limits: backup " + backup);
            // Every copy in needing is readable, so Primary picks the service copy among them when
            // there is one and these values are sent to the client.
            Dictionary<string, string> wanted = resets(Primary(needing) ?? needing[0]);
            // Through the client first, so its running service takes the values; as SYSTEM once it asks for privileges.
            string executable = null;
            // A failed lookup is only logged; the method then goes straight to writing the files
            // directly.
            try { executable = ops.Executable(); }
            catch (Exception e) { ops.Log("Client program not found: " + e.GetBaseException().Message); }
            if (!string.IsNullOrEmpty(executable))
            {
                bool system = false;
                foreach (KeyValuePair<string, string> pair in wanted)
                {
                    // An empty value is passed as a literal pair of quotes so the option still
                    // gets an argument, for example --option whitelist "".
                    string argument = "--option " + pair.Key + " " + (pair.Value.Length == 0 ? "\"\"" : pair.Value);
                    CommandResult result = system ? ops.RunOptionAsSystem(executable, argument) : ops.RunOption(executable, argument);
                    // Once one run reports that it needs SYSTEM, system stays true, and every
                    // later key goes straight to the SYSTEM run without an elevated attempt first.
                    if (!system && MilelixEchoOption.NeedsSystem(result))
                    {
                        system = true;
                        result = ops.RunOptionAsSystem(executable, argument);
                    }
                    ops.Log("Incoming " + argument + (system ? " (SYSTEM)" : " (elevated)") + ": exit="
                        + (result == null ? "-" : result.ExitCode.ToString(CultureInfo.InvariantCulture)) + "; output=" + (result == null ? "" : (result.Output ?? "").Trim()));
                }
            }
            // The client may write a moment after its run; without a run one read is enough.
            List<Copy> latest = copies;
            // With a client run, at most six reads are made, and each read that still finds limits
            // is followed by a one-second wait, so about six seconds at most; without a run there
            // is a single read.
            for (int attempt = 0; attempt < (string.IsNullOrEmpty(executable) ? 1 : 6); attempt++)
            {
                latest = ReadCopies(ops, key);
                if (!latest.Any(c => resets(c).Count > 0)) break;
                ops.Wait(1000);
            }
            // Files the client did not change are written directly, in the form they were read.
            List<string> notes = new List<string>();
            // Only copies that still hold limits after the client's run are rewritten here.
            foreach (Copy copy in latest.Where(c => resets(c).Count > 0).ToList())
            {
                try
                {
                    string text = copy.Text;
                    bool changed;
                    // Each reset key is set to empty in the text as it was read, so other options
                    // stay untouched.
                    foreach (KeyValuePair<string, string> pair in resets(copy)) text = MilelixAppConfig.SetOption(text, pair.Key, pair.Value, out changed);
                    // The file is encoded in the same form it was read in: encrypted again with
                    // the key when it was encrypted, plain otherwise.
                    byte[] bytes = MilelixAppConfig.Encode(text, copy.Encrypted, key);
                    bool again;
                    // The new bytes are decoded back and checked for remaining limits. If any
                    // remain, the exception skips the write, leaves the file untouched and adds a
                    // note.
                    if (Limits(Config(MilelixAppConfig.Decode(bytes, key, out again), null)).Any(l => l.Reset.Count > 0))
                        throw new InvalidDataException("بررسی فایل پیش از نوشتن ناموفق بود.");
                    ops.Write(copy.Location.Path, bytes);
                    ops.Log("Incoming limits: rewrote " + copy.Location.Path);
                }
                catch (Exception e) { notes.Add(copy.Location.Label + ": " + e.GetBaseException().Message); }
            }
            // The titles come from the text as it was first read, so the message names the limits
            // that were found, not what is left.
            string titles = string.Join("، ", Limits(Config((Primary(needing) ?? needing[0]).Text, null)).Select(l => l.Title).ToArray());
            // A final read decides the outcome: Fixed only when no readable copy still sets a
            // limit, otherwise Attention with the collected notes.
            if (!ReadCopies(ops, key).Any(c => resets(c).Count > 0))
            {
                return new ExtraOutcome
                {
                    State = ExtraState.Fixed,
                    Message = "محدودیت\u200Cهای اتصال ورودی (" + titles + ") به پیش\u200Cفرض برگشت. پشتیبان تنظیمات قبلی: " + backup
                };
            }
            return new ExtraOutcome
            {
                State = ExtraState.Attention,
                Message = "بازگرداندن محدودیت\u200Cهای اتصال ورودی (" + titles + ") تأیید نشد" + (notes.Count > 0 ? " (" + string.Join("؛ ", notes.ToArray()) + ")" : "")
                    + "؛ پشتیبان تنظیمات: " + backup
            };
        }

        /// <summary>
        /// A failed key read is logged and gives null, so the caller goes on and only encrypted
        /// files fail to decode.
        /// </summary>
        private static byte[] ReadKey(IEchoOps ops)
        {
            try { return ops.Key(); }
            catch (Exception e) { ops.Log("Config key: " + e.GetBaseException().Message); return null; }
        }

        /// <summary>One configuration file and what it holds.</summary>
        internal sealed class Copy
        {
            internal AppConfigLocation Location;
            /// <summary>
            /// Text is null when the file could not be read or decoded.
            /// </summary>
            internal string Text;
            internal string Error;
            /// <summary>
            /// Encrypted is the form Decode reported. Reset reuses it so a rewritten file keeps its
            /// encryption.
            /// </summary>
            internal bool Encrypted;
            /// <summary>
            /// A copy is readable exactly when no error was recorded while reading it.
            /// </summary>
            internal bool Readable { get { return Error == null; } }
        }
    }
}
