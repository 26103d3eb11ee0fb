using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// Reads the leading "[yyyy-MM-dd HH:mm:ss(.fraction)(offset)]" stamp of a
    /// log line as local time; null when the line has no readable stamp.
    /// </summary>
    internal static class MilelixLogTime
    {
        internal static DateTime? Parse(string line)
        {
            // A null line reads as empty, which has no stamp.
            var match = Stamp.Match(line ?? "");
            DateTime stamp;
            // A date that fits the pattern but does not exist, such as month 13, gives null.
            if (!match.Success || !DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp))
                return null;
            if (match.Groups[2].Success)
            {
                // the fraction is cut or padded to seven digits, i.e. ticks
                var fraction = match.Groups[2].Value;
                // E.g. ".5" gives 5000000 ticks (0.5 s); ".123456789" keeps "1234567", dropping
                // digits below one tick.
                var ticks = fraction.Length > 7 ? fraction.Substring(0, 7) : fraction.PadRight(7, '0');
                stamp = stamp.AddTicks(long.Parse(ticks, CultureInfo.InvariantCulture));
            }
            TimeSpan? offset = null;
            if (match.Groups[3].Success)
            {
                var hours = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
                var minutes = int.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture);
                // An hour above 14 or minutes of 60 or more leave the offset unset, so the time is
                // read as local, as written.
                if (hours <= 14 && minutes < 60)
                {
                    offset = new TimeSpan(hours, minutes, 0);
                    if (match.Groups[3].Value == "-") offset = offset.Value.Negate();
                }
            }
            else if (match.Groups[6].Success)
            {
                offset = TimeSpan.Zero;
            }
            // Without an offset, the stamp is taken as already local.
            if (offset == null) return DateTime.SpecifyKind(stamp, DateTimeKind.Local);
            try
            {
                // DateTimeOffset rejects offsets beyond ±14:00, which the check above still lets
                // through, e.g. +14:30; that case falls back to local.
                return new DateTimeOffset(DateTime.SpecifyKind(stamp, DateTimeKind.Unspecified), offset.Value).LocalDateTime;
            }
            catch (ArgumentException)
            {
                return DateTime.SpecifyKind(stamp, DateTimeKind.Local);
            }
        }

        /// <summary>
        /// Anchored to the line start. The offset may be "+03:30" or "+0330", with optional spaces
        /// before it, or Z or UTC.
        /// </summary>
        private static readonly Regex Stamp = new Regex(
            @"^\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})(?:\.(\d{1,9}))?(?:\s*(?:([+-])(\d{2}):?(\d{2})|(Z|UTC)))?",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Decides whether a pattern found in the logs is still happening. An event
    /// is "recent" only inside the checked window; outside it the warning
    /// downgrades to history, and a short drop that recovered on its own
    /// downgrades to a blip.
    /// </summary>
    internal static class MilelixLogWindow
    {
        internal enum Verdict { None, Past, Blip, Warning }

        internal sealed class RuleCount
        {
            internal int Total;
            internal int Recent;     // inside the window this item was checked in
            internal int Older;
            internal int SelfCaused;
            internal DateTime? Last;          // latest parsed timestamp of any event
            internal DateTime? FirstRecent;
            internal DateTime? LastRecent;    // latest event arriving recently
            internal DateTime? LastRegistered; // accepted registration seen
            /// <summary>A registration accepted AFTER the last recent failure.</summary>
            internal DateTime? RegisteredAfterLastRecent
            {
                // The earliest registration strictly after the last recent failure; null when
                // there is no recent failure or no registration after it.
                get
                {
                    if (LastRecent == null) return null;
                    DateTime? next = null;
                    foreach (var r in Registered)
                        if (r > LastRecent.Value && (next == null || r < next.Value))
                            next = r;
                    return next;
                }
            }
            /// <summary>
            /// Recent failures within a short span, followed by an accepted
            /// registration: a short drop that recovered on its own.
            /// </summary>
            internal bool Blip
            {
                get
                {
                    // The span runs from the first to the last recent failure, not to the
                    // registration. E.g. failures at 10:00:00 and 10:02:30 followed by a
                    // registration at 10:05 make a blip; failures 4 minutes apart do not.
                    return Recent > 0 && FirstRecent != null && LastRecent != null && LastRegistered != null &&
                        LastRecent.Value - FirstRecent.Value <= BlipSpan &&
                        LastRegistered.Value > LastRecent.Value;
                }
            }
            /// <summary>
            /// Each registration time must be added here as well as to LastRegistered; Describe
            /// reads RegisteredAfterLastRecent.Value for a blip.
            /// </summary>
            internal readonly System.Collections.Generic.List<DateTime> Registered = new System.Collections.Generic.List<DateTime>();
        }

        private static string Ago(DateTime? when, DateTime now)
        {
            if (when == null) return "زمان نامشخص";
            var span = now - when.Value;
            // Whole units, rounded down: 90 minutes reads as one hour. A time in the future gives
            // a negative span and reads as just now.
            string ago = span.TotalMinutes < 1 ? "همین الان" :
                span.TotalMinutes < 60 ? (int)span.TotalMinutes + " دقیقه پیش" :
                span.TotalHours < 24 ? (int)span.TotalHours + " ساعت پیش" :
                (int)span.TotalDays + " روز پیش";
            return ago + " (" + when.Value.ToString("HH:mm", CultureInfo.InvariantCulture) + ")";
        }

        internal static readonly System.Text.RegularExpressions.Regex NonEventLine = new System.Text.RegularExpressions.Regex(
            // client mode switches and presence intervals are not events
            @"client switches to the (service|ui|window)\b|milelix-presence-intervals=|" +
            // nor is a logged block of JSON settings
            @"^\s*\[[^\]\r\n]*\]\s+[A-Z]+\s+\[src\]\s+[^{\r\n]{0,80}\{""[a-z0-9_]+"":\{""default""|" +
            @"\bSuccessfully connected to server\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // Only a registration that came back OK counts - a rejected one must not pair with an outage.
        internal static readonly System.Text.RegularExpressions.Regex RegisteredAgain = new System.Text.RegularExpressions.Regex(
            @"\[health\]\s+registration_response\b.*\bresult=Ok\(OK\)|" +
            @"\[health\]\s+registration_response\b(?!.*\bresult=)|" +
            @"\[server-status\].*\bregistered=true\b",
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Limits the spread of the recent failures themselves, first to last.
        /// </summary>
        internal static readonly TimeSpan BlipSpan = TimeSpan.FromMinutes(3);

        // Rules whose short drops may be downgraded to a blip; every other
        // rule stays a warning.
        internal static bool BlipRule(string code)
        {
            // Codes must match exactly, case included.
            return code == "timeout" || code == "rendezvous" ||
                code == "connection-reset" || code == "relay";
        }

        /// <summary>
        /// None - nothing counted
        /// Past - nothing inside the checked window, or a single recent event
        ///       older than 30 minutes
        /// Blip - recent failures within a short span followed by an accepted
        ///       registration; only for rules in the allow-list
        /// Warning - still happening in the checked window
        /// </summary>
        internal static Verdict Judge(string code, RuleCount count, DateTime now)
        {
            // A null count or one with no events gives None.
            if (count == null || count.Total == 0) return Verdict.None;
            if (count.Recent == 0) return Verdict.Past;
            // A single recent event older than 30 minutes reads as history,
            // not as a warning that looks current.
            if (count.Recent == 1 && count.LastRecent != null && now - count.LastRecent.Value > TimeSpan.FromMinutes(30))
                return Verdict.Past;
            // Reached with one recent event at most 30 minutes old, or with two or more recent
            // events of any age.
            if (BlipRule(code) && count.Blip) return Verdict.Blip;
            return Verdict.Warning;
        }

        internal static string Describe(Verdict verdict, RuleCount count, DateTime now)
        {
            // Empty whenever nothing was counted, whatever verdict is passed.
            if (count == null || count.Total == 0) return string.Empty;
            if (verdict == Verdict.Past)
            {
                // Past reports the whole report range through Total and Last; Recent 0 or 1 picks
                // the wording.
                return " تعداد در بازهٔ گزارش: " + count.Total + " بار؛ آخرین بار " + Ago(count.Last, now) +
                    (count.Recent == 0
                        ? "؛ در ۳ ساعت اخیر تکرار نشده است."
                        : "؛ در ۳ ساعت اخیر فقط همین یک بار بود و تکرار نشد.") + SelfCausedNote(count);
            }
            var text = " تعداد در ۳ ساعت اخیر: " + count.Recent + " بار؛ آخرین بار " + Ago(count.LastRecent, now) + ".";
            if (verdict == Verdict.Blip && count.FirstRecent != null && count.LastRecent != null)
            {
                // Rounded to whole seconds with a minimum of 1: 0.4 s shows as 1, and 95.6 s as
                // 96.
                var span = (int)Math.Max(1, Math.Round((count.LastRecent.Value - count.FirstRecent.Value).TotalSeconds));
                // .Value needs an entry in Registered later than LastRecent; a Blip verdict from
                // Judge only guarantees that LastRegistered is later.
                text += " همه در یک بازهٔ کوتاه (حدود " + span + " ثانیه) بود و پس از آن ثبت این رایانه در سرور شناسه دوباره موفق شد (" +
                    count.RegisteredAfterLastRecent.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ").";
            }
            // Older events are mentioned only when there are some.
            if (count.Older > 0) text += " پیش‌تر در بازهٔ گزارش: " + count.Older + " بار.";
            return text + SelfCausedNote(count);
        }

        // Events this tool caused itself while closing or restarting the
        // application were not counted; say how many.
        internal static string SelfCausedNote(RuleCount count)
        {
            // A zero or negative count gives no note.
            if (count == null || count.SelfCaused <= 0) return string.Empty;
            return " " + count.SelfCaused + " بار دیگر هنگام بستن یا راه‌اندازی دوبارهٔ درسان‌دسک به دست همین ابزار (به‌روزرسانی یا اصلاح) ثبت شده بود و شمرده نشد.";
        }
        /// <summary>
        /// The leading space lets these suffixes follow other text directly.
        /// </summary>
        internal const string PastSuffix = " (در گذشته)";
        internal const string BlipSuffix = " (قطع کوتاه، برطرف شد)";
        // readable solution prefix plus the real action, so a non-technical
        // reader and support both see what to do if it recurs
        internal const string BlipSolution =
            "اقدامی لازم نیست؛ این قطع کوتاه خودش برطرف شد. اگر بارها تکرار شد، بسته گزارش را برای پشتیبانی بفرستید.";
        internal const string PastSolution =
            "در ۳ ساعت اخیر تکرار نشده است و اقدامی لازم نیست. اگر مشکل دوباره پیش آمد، همان موقع بررسی تازه را اجرا کنید.";
    }
}
