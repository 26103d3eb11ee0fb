/*
 * Keeps a list of time spans during which this product stopped something on purpose, so that log
 * lines inside them can be set aside. Mark records a short span around the present moment. Scope
 * returns a Closer whose Dispose adds one longer span, reaching back to the first span marked
 * since the scope began. Both paths add to the in-process list under Gate and then call Save,
 * which merges that list with the shared file and rewrites the file. Current repeats the same
 * merge for readers, and Covered, WithoutCovered and Describe work on the list it returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    /// <summary>
    /// Time spans in which this product stopped something on purpose.
    /// They are kept in this process's own list and merged into a
    /// shared file that every PrilaVia process consults.
    /// </summary>
    internal static class MilelixSelfStops
    {
        /// <summary>
        /// One file under the all-users application data folder, shared by every PrilaVia process
        /// on the machine; an empty path turns off both reading and writing it.
        /// </summary>
        internal static string StorePath = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
            "Milelix", "Unified", "self-stops.txt");

        /// <summary>
        /// Mark starts a span this far before now, and a Closer looks back this far from its start
        /// time when it searches for spans marked inside its scope.
        /// </summary>
        internal static readonly TimeSpan Lead = TimeSpan.FromSeconds(5);
        /// <summary>
        /// How long past now a span stays open; Mark and the Closer both add this to the current
        /// time.
        /// </summary>
        internal static readonly TimeSpan Grace = TimeSpan.FromSeconds(90);
        /// <summary>
        /// A Closer never extends a span past its start plus this. Usable allows a little more,
        /// MaxSpan plus Lead plus Grace, which is 21 minutes 35 seconds, and drops any longer span.
        /// </summary>
        internal static readonly TimeSpan MaxSpan = TimeSpan.FromMinutes(20);
        /// <summary>
        /// Usable drops spans whose end lies more than three days before now, so the shared file
        /// sheds them at the next Save.
        /// </summary>
        internal static readonly TimeSpan Keep = TimeSpan.FromDays(3);
        /// <summary>
        /// Caps this process's list, where the span added first is dropped, and also the written
        /// file, where the spans with the earliest start are dropped.
        /// </summary>
        internal const int MaxSpans = 200;

        // When off, no spans are recorded.
        internal static bool Recording = true;
        /// <summary>
        /// Every now in this class is read through this delegate, so replacing it shifts every span
        /// that is created, filtered or merged afterwards.
        /// </summary>
        internal static Func<DateTime> Clock = () => DateTime.Now;

        // Spans this process recorded itself; they still count when the
        // shared file cannot be written.
        static readonly List<Span> Own = new List<Span>();
        /// <summary>
        /// Serializes access to Own and to the Save calls made from this process.
        /// </summary>
        static readonly object Gate = new object();

        /// <summary>
        /// Id is the key that merges copies of the same span from the file and from Own, and the
        /// later copy wins.
        /// </summary>
        internal sealed class Span
        {
            internal string Id;
            internal DateTime Start;
            internal DateTime End;
            internal string Reason;

            /// <summary>
            /// Both ends count as inside.
            /// </summary>
            internal bool Covers(DateTime when) =>
                when >= Start && when <= End;
        }

        /// <summary>
        /// Returned by Scope; it holds the cleaned reason and the scope's start time until Dispose
        /// turns them into one span.
        /// </summary>
        sealed class Closer : IDisposable
        {
            string reason;
            readonly DateTime began;

            internal Closer(string reason, DateTime began)
            {
                this.reason = reason;
                this.began = began;
            }

            public void Dispose()
            {
                // The reason is taken and cleared first, so a second Dispose, or a Dispose on a
                // Closer built with a null reason, returns at once.
                var reason = this.reason;
                this.reason = null;
                if (reason == null) return;
                lock (Gate)
                {
                    // Picks the earliest span that started no earlier than Lead before the scope
                    // began; if there is none, nothing is recorded. Example: the scope begins at
                    // 10:00:00 and Mark runs at 10:00:02, so its span starts at 09:59:57, which is
                    // not before 09:59:55, and it is picked.
                    var firstSpan = Own.Where(s => s.Start >= began - Lead)
                        .OrderBy(s => s.Start).FirstOrDefault();
                    if (firstSpan == null) return;
                    // The new span ends at the earlier of now plus Grace and the picked start plus
                    // MaxSpan. Continuing the example, Dispose at 10:03:00 compares 10:04:30 with
                    // 10:19:57, so the new span runs from 09:59:57 to 10:04:30; the picked span
                    // stays in the list as well.
                    var graceEnd = Clock() + Grace;
                    var end = graceEnd < firstSpan.Start + MaxSpan
                        ? graceEnd : firstSpan.Start + MaxSpan;
                    Own.Add(new Span
                    {
                        Id = NewId(),
                        Start = firstSpan.Start,
                        End = end,
                        Reason = reason,
                    });
                    // Own is kept in insertion order, so this removes the span added first, not
                    // the one that starts earliest.
                    if (Own.Count > MaxSpans)
                    {
                        Own.RemoveAt(0);
                    }
                    // This runs inside the lock, so the written file includes the span just added.
                    Save();
                }
            }
        }

        /// <summary>
        /// Record a short span around an operation that is happening now.
        /// </summary>
        internal static void Mark(string reason)
        {
            if (!Recording) return;
            var now = Clock();
            // Example: at 10:00:00 the span runs from 09:59:55 to 10:01:30.
            Add(new Span
            {
                Id = NewId(),
                Start = now - Lead,
                End = now + Grace,
                Reason = Clean(reason),
            });
        }

        /// <summary>
        /// Scope for a deliberate operation of this product; on dispose,
        /// the spans recorded since it began are extended to its end.
        /// </summary>
        internal static IDisposable Scope(string reason)
        {
            // A null reason makes Dispose return at once, so a scope taken while recording was off
            // adds nothing, even if recording is on by the time it is disposed.
            if (!Recording) return new Closer(null, DateTime.MinValue);
            return new Closer(Clean(reason), Clock());
        }

        static void Add(Span span)
        {
            lock (Gate)
            {
                Own.Add(span);
                if (Own.Count > MaxSpans) Own.RemoveAt(0);
                Save();
            }
        }

        internal static List<Span> Current()
        {
            List<Span> result;
            lock (Gate)
            {
                var now = Clock();
                // Spans are keyed by Id with an ordinal comparison; file spans go in first, so a
                // span that is also in Own is replaced by the in-process copy.
                var all = new Dictionary<string, Span>(StringComparer.Ordinal);
                foreach (var span in ReadFile(now))
                {
                    all[span.Id] = span;
                }
                foreach (var span in Own)
                {
                    all[span.Id] = span;
                }
                // Only spans that pass Usable at this moment are returned, earliest start first,
                // as a new list built inside the lock.
                result = all.Values.Where(s => Usable(s, now))
                    .OrderBy(s => s.Start).ToList();
            }
            return result;
        }

        internal static bool Covered(IList<Span> spans, DateTime? when)
        {
            // A null or empty list, or a missing time, counts as not covered.
            if (spans == null || spans.Count == 0 || !when.HasValue) return false;
            foreach (var span in spans)
            {
                if (span.Covers(when.Value)) return true;
            }
            return false;
        }

        /// <summary>
        /// Remove the log lines that land inside a span, so the old run being
        /// replaced is not reported as a fault any more. Lines without a
        /// readable timestamp are kept.
        /// </summary>
        internal static string WithoutCovered(string text, IList<Span> spans)
        {
            if (string.IsNullOrEmpty(text) || spans == null || spans.Count == 0)
            {
                // With nothing to filter, the text comes back unchanged, and null becomes an empty
                // string.
                return text ?? string.Empty;
            }
            var result = new StringBuilder(text.Length);
            // Splits on line feed only, so a carriage return stays at the end of its line; each
            // kept line is written back followed by a line feed.
            foreach (var line in text.Split('\n'))
            {
                if (Covered(spans, MilelixLogTime.Parse(line))) continue;
                result.Append(line).Append('\n');
            }
            return result.ToString();
        }

        internal static string Describe(IList<Span> spans)
        {
            if (spans == null || spans.Count == 0) return "-";
            // Each span prints its full start, only the clock time of its end, and its reason, and
            // spans are joined with semicolons.
            return string.Join("; ", spans.Select(s =>
                s.Start.ToString("yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture) + " .. " +
                s.End.ToString("HH:mm:ss", CultureInfo.InvariantCulture) +
                " (" + s.Reason + ")"));
        }

        // ---------------- shared file ----------------

        static bool Usable(Span s, DateTime now)
        {
            // Rejects a span that ends before it starts.
            if (s == null || s.End < s.Start) return false;
            // Three windows around now: a span that ended more than Keep ago, starts more than a
            // minute ahead, or lasts longer than MaxSpan plus Lead plus Grace is dropped.
            if (s.End < now - Keep) return false;
            if (s.Start > now + TimeSpan.FromMinutes(1)) return false;
            if (s.End - s.Start > MaxSpan + Lead + Grace) return false;
            return true;
        }

        internal static List<Span> Parse(string content)
        {
            var result = new List<Span>();
            if (string.IsNullOrEmpty(content)) return result;
            // Each line holds an Id, a start, an end and an optional reason, separated by bars;
            // Trim removes the carriage return that Format writes.
            foreach (var raw in content.Split('\n'))
            {
                var line = raw.Trim();
                var parts = line.Split('|');
                // Lines with fewer than three fields or an empty Id are skipped, and so are lines
                // whose times are not in the round-trip format.
                if (parts.Length < 3 || parts[0].Length == 0) continue;
                DateTimeOffset start;
                DateTimeOffset end;
                if (!DateTimeOffset.TryParseExact(parts[1], "o",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out start)) continue;
                if (!DateTimeOffset.TryParseExact(parts[2], "o",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out end)) continue;
                // Times are turned back into local time before being compared with the local
                // Clock. A fifth or later field is ignored; Clean keeps bars out of the reasons
                // this class records.
                result.Add(new Span
                {
                    Id = parts[0],
                    Start = start.LocalDateTime,
                    End = end.LocalDateTime,
                    Reason = parts.Length > 3 ? parts[3] : "",
                });
            }
            return result;
        }

        internal static string Format(IEnumerable<Span> spans)
        {
            var result = new StringBuilder();
            foreach (var s in spans)
            {
                // Writes one line per span in the layout Parse reads, with times in the round-trip
                // format including their offset, each line ending in a carriage return and a line
                // feed.
                result.Append(s.Id).Append('|')
                    .Append(new DateTimeOffset(s.Start).ToString("o",
                        CultureInfo.InvariantCulture)).Append('|')
                    .Append(new DateTimeOffset(s.End).ToString("o",
                        CultureInfo.InvariantCulture)).Append('|')
                    .Append(s.Reason).Append("\r\n");
            }
            return result.ToString();
        }

        static List<Span> ReadFile(DateTime now)
        {
            var path = StorePath;
            // An empty StorePath means there is no shared file, so reading yields nothing.
            if (string.IsNullOrEmpty(path)) return new List<Span>();
            try
            {
                if (!File.Exists(path)) return new List<Span>();
                var info = new FileInfo(path);
                // A file larger than 256 KiB is treated as absent, and so is any read that throws.
                if (info.Length > 256 * 1024) return new List<Span>();
                // Sharing read, write and delete lets other processes write or replace the file
                // while it is open here.
                using (var stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                {
                    var spans = Parse(reader.ReadToEnd());
                    // Spans that fail Usable are dropped here, so they never reach a merge.
                    return spans.Where(s => Usable(s, now)).ToList();
                }
            }
            catch (Exception)
            {
                return new List<Span>();
            }
        }

        /// <summary>
        /// Merge what is on disk with this process's own list and
        /// write the result.
        /// </summary>
        static void Save()
        {
            var path = StorePath;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // Same merge as Current: own copies replace file copies that have the same Id.
                var now = Clock();
                var all = new Dictionary<string, Span>(StringComparer.Ordinal);
                foreach (var span in ReadFile(now))
                {
                    all[span.Id] = span;
                }
                foreach (var span in Own)
                {
                    all[span.Id] = span;
                }
                var list = all.Values.Where(s => Usable(s, now))
                    .OrderBy(s => s.Start).ToList();
                // After sorting by start, the excess is cut from the front, so the MaxSpans spans
                // that start latest are kept.
                if (list.Count > MaxSpans)
                {
                    list = list.Skip(list.Count - MaxSpans).ToList();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The full text goes to a side file, which is copied over the target and then
                // deleted; any exception along the way is swallowed, and the spans then live only
                // in Own.
                var temp = path + ".tmp";
                File.WriteAllText(temp, Format(list), new UTF8Encoding(false));
                File.Copy(temp, path, true);
                File.Delete(temp);
            }
            catch (Exception)
            {
                // The spans stay in this process's own list.
            }
        }

        static string NewId()
        {
            // The first twelve hex digits of a fresh GUID.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        static string Clean(string reason)
        {
            // Bars become slashes and line breaks become spaces, so a reason cannot add a field or
            // a line to the file layout; null becomes an empty string.
            return (reason ?? "").Replace('|', '/').Replace('\r', ' ')
                .Replace('\n', ' ').Trim();
        }
    }
}
