/*
 * Checks whether the app's service, with its direct-internet option on, holds server connections
 * from a network card that cannot reach the server while the route Windows chooses can, and if so
 * turns the option off. Run works only through an IWrongCardOps: it reads the option, the
 * service's links and the default card, probes reachability, then backs up, edits and reads the
 * option back. It returns a WrongCardOutcome whose State and message describe what was found.
 * TryParseServer separately checks a server address text and splits off its port.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    // Finds the app service connecting to the server from the wrong network card and repairs its setting.
    internal static class MilelixWrongCard
    {
        /// <summary>
        /// The app's direct-internet option: Y makes the service pick a network card itself.
        /// </summary>
        internal const string Option = "direct-internet";
        /// <summary>
        /// TryParseServer reports this port when the text names none, and also leaves it in its out
        /// parameter when parsing fails.
        /// </summary>
        internal const int DefaultPort = 21116;

        /// <summary>
        /// Dot-separated labels of 1 to 63 letters, digits or hyphens, each starting and ending
        /// with a letter or digit; \A and \z anchor the whole text, so "-a.b" or "a..b" fail.
        /// </summary>
        static readonly Regex HostName = new Regex(@"\A[A-Za-z0-9](?:[A-Za-z0-9\-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9\-]{0,61}[A-Za-z0-9])?)*\z", RegexOptions.CultureInvariant);

        // One TCP connection of the app's service: from Local to Remote:Port.
        internal sealed class Link
        {
            internal string Local;
            internal string Remote;
            internal int Port;
            internal string State;
            /// <summary>
            /// Used only for log lines; the port is formatted invariantly so no culture-specific
            /// digits appear.
            /// </summary>
            internal string Text { get { return Local + " -> " + Remote + ":" + Port.ToString(CultureInfo.InvariantCulture) + " " + State; } }
        }

        internal static WrongCardOutcome Run(IWrongCardOps ops)
        {
            var value = ops.DirectOption();
            ops.Log("Option " + Option + "=" + (value ?? "<absent>"));
            // With the option off, the service does not pick its own card, so nothing here applies
            // and the result is NotFound.
            if (!MilelixEchoOption.On(value))
                return new WrongCardOutcome { State = WrongCardState.NotFound, Message = "گزینهٔ اینترنت مستقیم در تنظیمات سرویس درسان‌دسک روشن نیست؛ سرویس از کارت شبکه‌ای که ویندوز برمی‌گزیند به سرور وصل می‌شود." };

            // A null list from ops counts as no links.
            var links = ops.ServiceLinks() ?? new System.Collections.Generic.List<Link>();
            foreach (var l in links) ops.Log("Service link " + l.Text);
            // With no live links there is nothing to test, and this is reported as Unrelated
            // rather than NotFound.
            if (links.Count == 0)
                return new WrongCardOutcome { State = WrongCardState.Unrelated, Message = "گزینهٔ اینترنت مستقیم روشن است، ولی سرویس درسان‌دسک اکنون اتصالی به سرورها ندارد؛ کارت شبکهٔ آن سنجیده نشد." };

            string card = null;
            // A failing lookup is only logged and card stays null; the filter below then keeps
            // every link, so each one is probed.
            try { card = ops.DefaultCard(); } catch (Exception ex) { ops.Log("Default card: " + ex.GetBaseException().Message); }
            ops.Log("Default card " + (card ?? "unknown"));
            Link wrong = null, unrelated = null;
            // Links from the default route's card are the right card by definition; every other card must reach the
            // server itself, and counts as wrong only when the card Windows chooses does reach it.
            foreach (var l in links.Where(x => x.Local != card))
            {
                // A link whose own card reaches the server is fine, whatever the default route is.
                if (ops.Reaches(l.Local, l.Remote, l.Port)) continue;
                // A null local card asks for the route Windows chooses. When that fails too, the
                // server is unreachable from here anyway, so only the first such link is kept for
                // the message and the search goes on.
                if (!ops.Reaches(null, l.Remote, l.Port)) { unrelated = unrelated ?? l; continue; }
                // This link fails on its own card but succeeds on the default route, and one such
                // link is enough to act on.
                wrong = l;
                break;
            }
            // Unrelated is returned only when some link failed on both routes; otherwise every
            // tested link reached the server from its own card.
            if (wrong == null)
            {
                if (unrelated != null)
                    return new WrongCardOutcome { State = WrongCardState.Unrelated, Message = "سرویس درسان‌دسک از کارت " + unrelated.Local + " به " + unrelated.Remote + " وصل نمی‌شود، ولی از کارت اصلی این رایانه هم به آن راه نیست؛ مشکل از کارت شبکه نیست (ردیف «دسترسی به سرورهای درسان‌دسک» را ببینید)." };
                return new WrongCardOutcome { State = WrongCardState.NotFound, Message = "سرویس درسان‌دسک از کارت شبکه‌ای به سرورها وصل می‌شود که به آن‌ها راه دارد." };
            }

            var finding = "سرویس درسان‌دسک با گزینهٔ اینترنت مستقیم از کارت " + wrong.Local + " به " + wrong.Remote + ":" + wrong.Port.ToString(CultureInfo.InvariantCulture) +
                " وصل می‌شود، ولی از این کارت به سرور راهی نیست" + (card == null ? "" : " (اینترنت این رایانه از کارت " + card + " است)") + ".";
            var outcome = new WrongCardOutcome { State = WrongCardState.Attention };
            // The settings are backed up before any edit. If the backup throws, the outcome stays
            // Attention, nothing is changed and BackupFolder stays null.
            try { outcome.BackupFolder = ops.Backup(); }
            catch (Exception ex)
            {
                outcome.Message = finding + " پشتیبان تنظیمات ساخته نشد (" + ex.GetBaseException().Message + ")؛ برای امنیت چیزی تغییر نکرد.";
                return outcome;
            }
            ops.Log("Backup " + outcome.BackupFolder);
            // From here on a failure still returns Attention, and the message carries the backup
            // folder.
            try { ops.TurnOff(); }
            catch (Exception ex)
            {
                outcome.Message = finding + " خاموش کردن گزینهٔ اینترنت مستقیم ممکن نشد (" + ex.GetBaseException().Message + "). پشتیبان تنظیمات: " + outcome.BackupFolder;
                return outcome;
            }
            // Success is judged by reading the settings back, not by the write.
            string after = null;
            // If the option cannot be read after the edit, it is taken as "Y", so an unconfirmed
            // write is reported as Attention rather than Fixed.
            try { after = ops.DirectOption(); } catch (Exception ex) { ops.Log("Read back: " + ex.GetBaseException().Message); after = "Y"; }
            ops.Log("Option after edit " + Option + "=" + (after ?? "<absent>"));
            if (MilelixEchoOption.On(after))
            {
                outcome.Message = finding + " خاموش شدن گزینهٔ اینترنت مستقیم در تنظیمات تأیید نشد؛ بستهٔ گزارش را برای پشتیبانی درسان بفرستید. پشتیبان تنظیمات: " + outcome.BackupFolder;
                return outcome;
            }
            // Fixed and Edited are set only after the read-back shows the option as off.
            outcome.State = WrongCardState.Fixed;
            outcome.Edited = true;
            outcome.Message = finding + " گزینهٔ اینترنت مستقیم خاموش شد تا سرویس از کارت اصلی این رایانه به سرور وصل شود.";
            return outcome;
        }

        /// <summary>
        /// Splits "host" or "host:port" into host and port; false when the text is not a server address.
        /// </summary>
        internal static bool TryParseServer(string text, out string host, out int port)
        {
            // Both outs are set first, so a false return leaves host null and port at DefaultPort.
            host = null;
            port = DefaultPort;
            var t = (text ?? "").Trim();
            if (t.Length == 0) return false;
            string h = t, p = null;
            IPAddress ip;
            if (t.StartsWith("[", StringComparison.Ordinal))
            {
                // [IPv6] or [IPv6]:port
                var close = t.IndexOf(']');
                if (close < 0) return false;
                // For example, "[::1]:8080" gives close 4, h "::1", rest ":8080" and p "8080";
                // "[::1]x" fails because rest does not start with a colon.
                h = t.Substring(1, close - 1);
                var rest = t.Substring(close + 1);
                if (rest.Length > 0) { if (!rest.StartsWith(":", StringComparison.Ordinal)) return false; p = rest.Substring(1); }
                if (!IPAddress.TryParse(h, out ip) || ip.AddressFamily != AddressFamily.InterNetworkV6) return false;
            }
            else if (t.Count(c => c == ':') > 1)
            {
                // A bare IPv6 address carries no port.
                if (!IPAddress.TryParse(t, out ip) || ip.AddressFamily != AddressFamily.InterNetworkV6) return false;
            }
            else
            {
                // Here the text has zero or one colon: "example.com:21117" splits into a host and
                // port 21117, while "example.com" keeps the default 21116.
                var colon = t.IndexOf(':');
                if (colon >= 0) { h = t.Substring(0, colon); p = t.Substring(colon + 1); }
                // After the name check, a host made only of digits and dots must parse as IPv4 and
                // have exactly four parts, so "1.2.3" fails on the part count.
                if (!HostName.IsMatch(h)) return false;
                // Dotted numbers must be a real IPv4 address, not a name.
                if (Regex.IsMatch(h, @"\A[\d.]+\z") && !(IPAddress.TryParse(h, out ip) && h.Split('.').Length == 4)) return false;
            }
            if (p != null)
            {
                int value;
                // NumberStyles.None rejects signs, spaces and separators, so "+80", " 80" and an
                // empty port after the colon fail; the range check rejects 0 and anything above
                // 65535.
                if (!int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 1 || value > 65535) return false;
                port = value;
            }
            host = h;
            return true;
        }
    }
}
