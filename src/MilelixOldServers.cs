/*
 * Reads each readable copy of the stored configuration, finds server options that still hold old
 * addresses, and probes those old host:port endpoints over TCP in parallel so that only
 * unreachable ones are moved. CheckReach builds the reachability map, and MoveIf turns it into the
 * predicate that Find and Rewrite pass to MilelixServers.MoveValue. The live server list is
 * fetched only when some endpoint failed. Detect only reports; Fix also needs administrator rights
 * and a backup, then runs the program's option command, polls the copies, rewrites any still-stale
 * copy directly and re-reads them to choose the final state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>
    /// نشانی سرورهای قدیمیِ ذخیره‌شده در تنظیمات درسان‌دسک را پیدا می‌کند و در دسترس بودنشان را از این رایانه می‌سنجد.
    /// فقط نشانی‌هایی که در دسترس نیستند به سرورهای فعال درسان تغییر می‌کنند و پیش از تغییر از تنظیمات پشتیبان گرفته می‌شود.
    /// </summary>
    internal static class MilelixOldServers
    {
        internal const string Stage = "سرورهای ذخیره\u200Cشده قدیمی";
        internal const string HealthyText = "نشانی سرورهای ذخیره\u200Cشده در تنظیمات درسان\u200Cدسک به\u200Cروز است.";
        /// <summary>
        /// Fix shows this when old addresses are present but none needs moving.
        /// </summary>
        internal const string LegacyText = "در تنظیمات درسان\u200Cدسک نشانی سرورهای قدیمی درسان (203.0.113.x) ذخیره است و از این رایانه در دسترس است؛ این سرورها هنوز کار می\u200Cکنند و تغییری لازم نیست.";
        internal const string Solution = "دکمهٔ «اجرا» را بزنید تا نشانی\u200Cها به سرورهای جدید درسان تغییر کند (پیش از تغییر از تنظیمات پشتیبان گرفته می\u200Cشود).";

        internal sealed class Detection
        {
            /// <summary>
            /// Set when at least one copy could be read; with none readable, Found stays empty.
            /// </summary>
            internal bool AnyReadable;
            /// <summary>
            /// True whenever Found is empty, including when no old address was stored at all.
            /// </summary>
            internal bool OldReachable;
            /// <summary>
            /// Keeps the error of the first unreadable copy; later unreadable copies do not replace
            /// it.
            /// </summary>
            internal string Error;
            internal List<OldServerEntry> Found = new List<OldServerEntry>();
        }

        /// نشانی‌های قدیمی همهٔ کپی‌های خوانا با هم و به‌صورت موازی بررسی می‌شوند و یک نتیجه برای همهٔ کپی‌ها به کار می‌رود.
        internal static Dictionary<string, bool> CheckReach(IEnumerable<string> texts, Action<string> log)
        {
            // Endpoints from every text and every server option are deduplicated, so a host:port
            // shared by several copies is probed once.
            var endpoints = new List<KeyValuePair<string, int>>();
            foreach (var raw in texts)
            {
                foreach (var key in MilelixServers.ServerOptions)
                {
                    var old = MilelixAppConfig.GetOption(raw ?? "", key) ?? "";
                    foreach (var endpoint in MilelixServers.OldEndpoints(key, old))
                    {
                        if (!endpoints.Contains(endpoint)) endpoints.Add(endpoint);
                    }
                }
            }
            var reach = new Dictionary<string, bool>(StringComparer.Ordinal);
            var ok = new bool[endpoints.Count];
            // At most eight probes run at once, and each writes only its own slot of ok; a probe
            // that throws counts as unreachable.
            Parallel.For(0, endpoints.Count, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
            {
                try { ok[i] = Reach(endpoints[i].Key, endpoints[i].Value); }
                catch (Exception) { ok[i] = false; }
            });
            for (var i = 0; i < endpoints.Count; i++)
            {
                // The key format "host:port" with invariant digits must match the one MoveIf looks
                // up; host h and port 21116 give "h:21116".
                reach[endpoints[i].Key + ":" + endpoints[i].Value.ToString(CultureInfo.InvariantCulture)] = ok[i];
                if (log != null) log("Old servers: " + endpoints[i].Key + ":" + endpoints[i].Value.ToString(CultureInfo.InvariantCulture)
                    + (ok[i] ? " reachable (kept)" : " NOT reachable"));
            }
            return reach;
        }

        internal static Func<string, int, bool> MoveIf(Dictionary<string, bool> reach)
        {
            // With no map there is no predicate; Fix passes null here when no copy holds old
            // addresses.
            if (reach == null) return null;
            return (host, port) =>
            {
                bool ok;
                // Moves when the endpoint was never probed or failed; only one recorded as
                // reachable keeps its address, so with {"h:21116": true}, "h:21116" stays and an
                // unlisted "h:21117" moves.
                return !reach.TryGetValue(host + ":" + port.ToString(CultureInfo.InvariantCulture), out ok) || !ok;
            };
        }

        internal static List<OldServerEntry> Find(string config2Text, string copyLabel)
        {
            return Find(config2Text, copyLabel, null, null);
        }

        internal static List<OldServerEntry> Find(string config2Text, string copyLabel, LiveServers live, Func<string, int, bool> moveIt)
        {
            var found = new List<OldServerEntry>();
            // Null or empty text yields an empty list.
            if (string.IsNullOrEmpty(config2Text)) return found;
            foreach (var key in MilelixServers.ServerOptions)
            {
                var value = MilelixAppConfig.GetOption(config2Text, key) ?? "";
                if (!MilelixServers.HasOld(value)) continue;
                var moved = MilelixServers.MoveValue(key, value, live, moveIt);
                // An option is reported only if MoveValue actually changes it, so old endpoints
                // left in place produce no entry.
                if (moved == value) continue;
                found.Add(new OldServerEntry { Copy = copyLabel, Key = key, Old = value, New = moved });
            }
            return found;
        }

        internal static string Rewrite(string config2Text)
        {
            return Rewrite(config2Text, null, null);
        }

        internal static string Rewrite(string config2Text, LiveServers live, Func<string, int, bool> moveIt)
        {
            var text = config2Text ?? "";
            bool changed;
            // Entries are found in the same text being rewritten, and each SetOption call replaces
            // one of those options in turn.
            foreach (var entry in Find(text, null, live, moveIt))
            {
                text = MilelixAppConfig.SetOption(text, entry.Key, entry.New, out changed);
            }
            return text;
        }

        internal static bool AnyOld(string config2Text)
        {
            // Looks for old addresses without probing; Detect and Fix use it to skip network work.
            return MilelixServers.ServerOptions.Any(k => MilelixServers.HasOld(MilelixAppConfig.GetOption(config2Text ?? "", k) ?? ""));
        }

        internal static string Finding(IList<OldServerEntry> found)
        {
            // Each option name appears once, even when several copies report it.
            var keys = found.Select(e => e.Key).Distinct().ToList();
            return "در تنظیمات درسان\u200Cدسک هنوز نشانی سرورهای قدیمی ذخیره شده است ("
                + string.Join("، ", keys.ToArray()) + ")؛ این رایانه به آن سرورها راه ندارد و ممکن است این دستگاه آفلاین بماند یا دیگران نتوانند به آن وصل شوند.";
        }

        internal static Detection Detect(IEchoOps ops)
        {
            var detection = new Detection();
            byte[] key = null;
            // A failed key read is logged, and the copies are still read with a null key.
            try { key = ops.Key(); } catch (Exception e) { ops.Log("Old servers key: " + e.Message); }
            var copies = MilelixIncomingLimits.ReadCopies(ops, key);
            var readable = copies.Where(c => c.Readable).ToList();
            foreach (var bad in copies.Where(c => !c.Readable)) detection.Error = detection.Error ?? bad.Error;
            detection.AnyReadable = readable.Count > 0;
            // Returns before any probing when no readable copy holds old addresses.
            if (!readable.Any(c => AnyOld(c.Text))) return detection;
            var reach = CheckReach(readable.Select(c => c.Text), ops.Log);
            // The live list is fetched only if at least one probed endpoint failed.
            var live = reach.Values.All(v => v) ? null : LiveSource();
            foreach (var copy in readable)
            {
                var entries = Find(copy.Text, copy.Location.Label, live, MoveIf(reach));
                foreach (var entry in entries)
                {
                    ops.Log("Old servers: " + copy.Location.Path + " " + entry.Key + ": " + entry.Old + " -> " + entry.New);
                }
                detection.Found.AddRange(entries);
            }
            // Found is empty either when nothing was stored or when every old endpoint answered.
            detection.OldReachable = detection.Found.Count == 0;
            return detection;
        }

        private static string Argument(string key, string value)
        {
            // Quotes and spaces are stripped, so key k with value "a b" gives "--option k ab"; an
            // empty value becomes an empty quoted argument.
            return "--option " + key + " " + (string.IsNullOrEmpty(value) ? "\"\"" : value.Replace("\"", "").Replace(" ", ""));
        }

        /// <summary>
        /// Both delegates are fields that can be reassigned; 4000 and 3000 are the arguments passed
        /// to the live fetch and to the TCP probe.
        /// </summary>
        internal static Func<LiveServers> LiveSource = () => MilelixServers.FetchLive(4000);
        internal static Func<string, int, bool> Reach = (host, port) => NativeServerReach.Tcp(
            new ReachEndpoint { Host = host, Port = port, Source = "saved" }, 3000).Ok;

        internal static ExtraOutcome Fix(IEchoOps ops)
        {
            var outcome = new ExtraOutcome();
            byte[] key = null;
            try { key = ops.Key(); } catch (Exception e) { ops.Log("Old servers key: " + e.Message); }
            var copies = MilelixIncomingLimits.ReadCopies(ops, key);
            var hasOld = copies.Any(c => c.Readable && AnyOld(c.Text));
            var reach = hasOld ? CheckReach(copies.Where(c => c.Readable).Select(c => c.Text), ops.Log) : null;
            var live = reach != null && !reach.Values.All(v => v) ? LiveSource() : null;
            var moveIt = MoveIf(reach);
            // One predicate, built from the same live list and reachability map, decides what
            // needs fixing before the command, while polling, before the direct rewrites and in
            // the final check.
            Func<MilelixIncomingLimits.Copy, bool> needs = c => c.Readable && Find(c.Text, null, live, moveIt).Count > 0;
            var fixable = copies.Where(needs).ToList();
            if (fixable.Count == 0)
            {
                outcome.State = ExtraState.Healthy;
                // With no readable copy the message is null; LegacyText is used when old addresses
                // exist but none needs moving.
                outcome.Message = copies.Any(c => c.Readable) ? (hasOld ? LegacyText : HealthyText) : null;
                return outcome;
            }
            if (!ops.Administrator)
            {
                outcome.State = ExtraState.Attention;
                outcome.Message = "نشانی سرورهای قدیمی در تنظیمات درسان\u200Cدسک هست؛ برای اصلاح، ابزار را با دسترسی مدیر اجرا کنید. چیزی تغییر نکرد.";
                return outcome;
            }
            string backup;
            // Every readable copy is backed up, not only the fixable ones, and a failed backup
            // ends the fix before any change.
            try { backup = ops.Backup(copies.Where(c => c.Readable).Select(c => c.Location).ToList()); }
            catch (Exception e)
            {
                outcome.State = ExtraState.Attention;
                outcome.Message = "پشتیبان تنظیمات ساخته نشد (" + e.GetBaseException().Message + ")؛ برای امنیت چیزی تغییر نکرد.";
                return outcome;
            }
            ops.Log("Old servers: backup " + backup);
            // The options come from one copy: the one Primary picks, or else the first fixable
            // one. Stale options found only in other copies are left to the direct rewrite below.
            var sample = MilelixIncomingLimits.Primary(fixable) ?? fixable[0];
            var entries = Find(sample.Text, sample.Location.Label, live, moveIt);
            var executable = ops.Executable();
            if (!string.IsNullOrEmpty(executable))
            {
                // Once NeedsSystem flags an elevated result, that option is retried as SYSTEM and
                // every later option goes straight to SYSTEM.
                var system = false;
                foreach (var entry in entries)
                {
                    var argument = Argument(entry.Key, entry.New);
                    var result = system ? ops.RunOptionAsSystem(executable, argument) : ops.RunOption(executable, argument);
                    if (!system && MilelixEchoOption.NeedsSystem(result))
                    {
                        system = true;
                        result = ops.RunOptionAsSystem(executable, argument);
                    }
                    ops.Log("Old servers " + entry.Key + (system ? " (SYSTEM)" : " (elevated)")
                        + ": exit=" + (result == null ? "-" : result.ExitCode.ToString(CultureInfo.InvariantCulture))
                        + "; output=" + (result == null ? "" : (result.Output ?? "").Trim()));
                }
            }
            var latest = copies;
            // Reads the copies up to six times with a wait of 1000 between reads, and stops once
            // no copy needs fixing.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                latest = MilelixIncomingLimits.ReadCopies(ops, key);
                if (!latest.Any(needs)) break;
                ops.Wait(1000);
            }
            var notes = new List<string>();
            var restart = false;
            // A failure in one copy becomes a note, and the remaining copies are still rewritten.
            foreach (var copy in latest.Where(needs).ToList())
            {
                try
                {
                    var rewritten = Rewrite(copy.Text, live, moveIt);
                    var bytes = MilelixAppConfig.Encode(rewritten, copy.Encrypted, key);
                    // The encoded bytes are decoded and checked again, so a copy that would still
                    // need a move is never written.
                    if (Find(MilelixAppConfig.Decode(bytes, key, out _), null, live, moveIt).Count > 0)
                        throw new InvalidDataException("بررسی فایل پیش از نوشتن ناموفق بود.");
                    ops.Write(copy.Location.Path, bytes);
                    // A rewritten service copy adds the restart sentence to the success message.
                    restart = restart || copy.Location.Service;
                    ops.Log("Old servers: rewrote " + copy.Location.Path);
                }
                catch (Exception e) { notes.Add(copy.Location.Label + ": " + e.GetBaseException().Message); }
            }
            // The result depends on a fresh read, not on whether the writes above succeeded.
            if (!MilelixIncomingLimits.ReadCopies(ops, key).Any(needs))
            {
                outcome.State = ExtraState.Fixed;
                outcome.Message = "نشانی سرورهای قدیمیِ در دسترس\u200Cنبودهٔ تنظیمات درسان\u200Cدسک به سرورهای فعال درسان تغییر کرد."
                    + (restart ? " سرویس درسان\u200Cدسک دوباره راه\u200Cاندازی می\u200Cشود تا نشانی\u200Cهای جدید را بگیرد." : "")
                    + " پشتیبان تنظیمات قبلی: " + backup;
                return outcome;
            }
            outcome.State = ExtraState.Attention;
            outcome.Message = "تغییر نشانی سرورهای قدیمی کامل تأیید نشد" + (notes.Count > 0 ? " (" + string.Join("؛ ", notes.ToArray()) + ")" : "")
                + "؛ بستهٔ گزارش را برای پشتیبانی درسان بفرستید. پشتیبان تنظیمات: " + backup;
            return outcome;
        }
    }
}
