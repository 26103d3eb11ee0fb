/*
 * Reads the text of the program's logs and condenses it into one RegistrationScan of counts, first
 * and last times and a few captured values, then turns that scan into Persian finding and solution
 * sentences. Parse splits the text into lines, keeps only lines that open with a timestamp, and
 * tests each line against every pattern independently, so one line can feed several counters.
 * Lists of times are gathered during the pass and filtered only afterwards, because "since last
 * success" and the recent window depend on values known only at the end of the scan. AddressChange
 * is run last to find the newest change of local address, and the failure times are then split
 * around that change. The finding and solution methods only read a finished scan and build text
 * from it.
 */
namespace PrilaVia
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// عیب‌یابی پایدار شناسهٔ درسان از لاگ‌های دائمی برنامه.
    /// </summary>
    internal static class RegistrationLog
    {
        /// <summary>
        /// Matches a line opening such as "[2024-01-02 03:04:05" with an optional fraction of one
        /// to seven digits; LineTime uses it only as a gate, and the time itself is read by
        /// MilelixLogTime.Parse.
        /// </summary>
        private static readonly Regex Stamp = new Regex(@"^\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})(?:\.(\d{1,7}))?", Opts);
        /// <summary>
        /// Group 1 is the server token and group 2 the result code inside Ok(...); \S+ can take in
        /// a trailing colon, which Parse strips with TrimEnd(':').
        /// </summary>
        private static readonly Regex Response = new Regex(@"registration_response\b.*?\bserver=(\S+).*?\bresult=Ok\((\w+)\)", Opts);
        /// <summary>
        /// The lazy \S+? stops before the first ": Ok(", so group 1 holds the server without its
        /// colon, and group 2 holds the result code just as in Response.
        /// </summary>
        private static readonly Regex PkResponse = new Regex(@"\bRegisterPkResponse from (\S+?): Ok\((\w+)\)", Opts);
        /// <summary>
        /// Either form counts as a successful registration in Parse, but only when request_pk=false
        /// appears on the line.
        /// </summary>
        private static readonly Regex PeerResponse = new Regex(@"\bRegisterPeerResponse from \S+: request_pk=false\b|registration_response type=peer\b.*\brequest_pk=false\b", Opts);
        /// <summary>
        /// The negative lookahead keeps "[id-conflict] resolved" lines out of the conflict count;
        /// those lines match ConflictResolved and count as accepted instead.
        /// </summary>
        private static readonly Regex Conflict = new Regex(@"\[id-conflict\](?! resolved)", Opts);
        private static readonly Regex ConflictResolved = new Regex(@"\[id-conflict\] resolved\b", Opts);
        /// <summary>
        /// Captures an IPv4 address with its port after "from" or "server" on a conflict line; the
        /// digit counts only bound the shape of the text and do not check value ranges.
        /// </summary>
        private static readonly Regex ConflictServer = new Regex(@"\[id-conflict\].*?(?:from|server) (\d{1,3}(?:\.\d{1,3}){3}:\d{1,5})", Opts);
        /// <summary>
        /// Requires at least three characters from the set, so shorter "id=" values are not taken
        /// as an id.
        /// </summary>
        private static readonly Regex IdValue = new Regex(@"\bid=([0-9A-Za-z_-]{3,})", Opts);
        private static readonly Regex GeneratedId = new Regex(@"\bGenerated id ([0-9A-Za-z_-]{3,})", Opts);
        private static readonly Regex GeneratedKey = new Regex(@"\bGenerated new keypair\b", Opts);
        private static readonly Regex Status = new Regex(@"\[server-status\].*?\bregistered=(true|false)\b", Opts);
        /// <summary>
        /// The elapsed_ms group is optional: a failure line without it is still counted, and only
        /// the largest elapsed value found is kept.
        /// </summary>
        private static readonly Regex Handshake = new Regex(@"\btcp_handshake_failed\b(?:.*?\belapsed_ms=(\d+))?", Opts);
        private static readonly Regex TcpReadyLine = new Regex(@"\btcp_ready\b", Opts);
        private static readonly Regex UdpReply = new Regex(@"\budp_datagram_received server=(\S+)", Opts);
        /// <summary>
        /// Any one of the listed health events, or the UDP failure text, adds one time to the
        /// failure list used for the before and after split of an address change.
        /// </summary>
        private static readonly Regex Failure = new Regex(@"\[rendezvous-health\] (?:tcp_connect_failed|tcp_handshake_failed|registration_timeout|registration_send_failed)\b" +
            @"|UDP rendezvous registration failed", Opts);
        private static readonly Regex LocalAddress = new Regex(@"\blocal(?:_addr)?=(?:Some\()?(\d{1,3}(?:\.\d{1,3}){3})\b", Opts);
        /// <summary>
        /// elapsed_ms must come before result on the line for the pattern to match; group 1 is
        /// milliseconds and group 2 the result word.
        /// </summary>
        private static readonly Regex ConnectSummary = new Regex(@"\[connect-summary\].*?\belapsed_ms=(\d+)\b.*?\bresult=(\w+)", Opts);
        private static readonly Regex UpdateApi = new Regex(@"Software update API result: current_version=([0-9.]+), latest_version=([0-9.]+)", Opts);
        private static readonly Regex UdpTimeout = new Regex(@"\[rendezvous-health\] registration_timeout\b.*?\btransport=udp\b", Opts);
        private static readonly Regex TcpConnected = new Regex(@"\[rendezvous-health\] tcp_connected\b", Opts);
        private static readonly Regex TcpRegistration = new Regex(@"\[rendezvous-health\] registration_response\b.*?\btransport=tcp\b", Opts);
        private static readonly Regex TcpNotAnsweredLine = new Regex(@"\[rendezvous-health\] tcp_registration_not_answered\b(?:.*?\bserver=(\S+))?", Opts);
        private static readonly Regex PeerAnswerLine = new Regex(
            @"\bRegisterPeerResponse from \S+|\[rendezvous-health\] registration_response type=peer\b", Opts);
        private static readonly Regex OwnTooFrequentLine = new Regex(
            @"\[rendezvous-health\] register_pk too_frequent\b", Opts);

        /// <summary>بازهٔ «اخیر» پیش از آخرین خط زمان‌دار لاگ.</summary>
        internal static readonly TimeSpan RecentWindow = TimeSpan.FromHours(3);
        /// <summary>
        /// Being a const, this is a compile-time value, so the static regex fields above can use it
        /// even though it is declared after them.
        /// </summary>
        private const RegexOptions Opts = RegexOptions.Compiled | RegexOptions.CultureInvariant;

        /// <summary>
        /// عنوان یافتهٔ قطعی: سرور شناسه، شناسهٔ این رایانه را ردّ می‌کند.
        /// </summary>
        internal const string RejectedTitle = "شناسه روی سرور پذیرفته نمی‌شود";

        /// <summary>نخستین نسخه‌ای که ردّ شناسه را تازه‌سازی می‌کند تا کلید قبلی برگردد و در صورت ردّ دوباره شناسه عوض شود.</summary>
        internal const string FixedInVersion = "10.9.8.198";

        /// <summary>
        /// Title text for the not-registered finding, alongside RejectedTitle and HandshakeTitle.
        /// </summary>
        internal const string NotRegisteredTitle = "ثبت در سرور انجام نمی‌شود";

        /// <summary>
        /// از این تعداد پاسخ TOO_FREQUENT به بالا، احتمال رایانهٔ کپی‌شده با همین شناسه داده می‌شود.
        /// </summary>
        internal const int CloneThreshold = 10;
        internal const string HandshakeTitle = "ثبت از راه TCP با سرور سازگار نیست";

        /// <summary>
        /// تاریخ خط، اگر آغاز خط زمان‌دار باشد.
        /// </summary>
        internal static DateTime? LineTime(string line)
        {
            // A null line becomes "" so that IsMatch does not receive null; lines without a
            // leading timestamp give null and are skipped by Parse.
            if (!Stamp.IsMatch(line ?? ""))
                return null;
            return MilelixLogTime.Parse(line);
        }
        /// <summary>
        /// شناسه برای نمایش؛ چهار نویسهٔ اول می‌ماند و بقیه x می‌شود.
        /// </summary>
        internal static string MaskId(string id)
        {
            // Null or empty ids give null, and the finding methods treat that as "no id to show".
            if (string.IsNullOrEmpty(id))
                return null;
            // Ids of four or fewer characters are masked completely: "abc" becomes "xxx", while
            // "ab12345" keeps its first four characters and becomes "ab12xxx".
            if (id.Length <= 4)
                return new string('x', id.Length);
            return id.Substring(0, 4) + new string('x', id.Length - 4);
        }
        /// <summary>
        /// نسخه از متن، یا null اگر خوانا نباشد.
        /// </summary>
        internal static Version ParseVersion(string text)
        {
            Version value;
            // Null becomes "" and fails to parse, so the result is null; Version.TryParse also
            // rejects single-part text such as "10", since it needs at least major and minor.
            return Version.TryParse((text ?? "").Trim(), out value) ? value : null;
        }
        private static DateTime? Max(DateTime? a, DateTime? b)
        {
            // A null on either side yields the other value, and when both are set the later one is
            // kept; two nulls give null.
            return a.HasValue ? ((!b.HasValue || a.Value > b.Value) ? a : b) : b;
        }
        /// <summary>
        /// متن لاگ جاری و قبلی را پویش می‌کند.
        /// </summary>
        internal static RegistrationScan Parse(string text)
        {
            // An empty or null text returns a scan with nothing filled in, so callers always
            // receive a scan object.
            RegistrationScan scan = new RegistrationScan();
            if (string.IsNullOrEmpty(text))
                return scan;
            List<Tuple<DateTime, string, bool>> addresses = new List<Tuple<DateTime, string, bool>>();
            List<DateTime> failures = new List<DateTime>();
            List<DateTime> udpTimeouts = new List<DateTime>();
            List<DateTime> tcpConnected = new List<DateTime>();
            List<DateTime> tcpRegistrations = new List<DateTime>();
            List<Tuple<DateTime, string>> tcpNotAnswered = new List<Tuple<DateTime, string>>();
            List<DateTime> tcpAnswers = new List<DateTime>();
            List<DateTime> peerAnswers = new List<DateTime>();
            List<DateTime> ownTooFrequent = new List<DateTime>();
            // The newest timestamp seen anywhere in the text; the recent window is measured back
            // from it, not from the current clock.
            DateTime latestLine = DateTime.MinValue;
            // Splitting on '\n' and then trimming '\r' handles both LF and CRLF line endings.
            foreach (string raw in text.Split(new char[] { '\n' }))
            {
                string line = raw.TrimEnd('\r');
                // A cheap check before the regex: every timestamped line starts with '[', so other
                // lines are dropped without running Stamp.
                if (line.Length == 0 || line[0] != '[')
                    continue;
                DateTime? when = LineTime(line);
                if (!when.HasValue)
                    continue;
                DateTime t = when.Value;
                if (t > latestLine)
                    latestLine = t;
                Match m = Response.Match(line);
                // Response is tried first, and PkResponse only when it fails; m then holds
                // whichever matched, and both put the result in group 2 and the server in group 1.
                if (m.Success || (m = PkResponse.Match(line)).Success)
                {
                    string result = m.Groups[2].Value;
                    // Results are compared exactly and by case; a code other than OK,
                    // UUID_MISMATCH, ID_EXISTS or TOO_FREQUENT is matched but counted nowhere.
                    if (result == "OK")
                    {
                        scan.Accepted++;
                        scan.LastAccepted = Max(scan.LastAccepted, t);
                    }
                    else if (result == "UUID_MISMATCH" || result == "ID_EXISTS")
                    {
                        // Each rejection keeps its code and server and widens the first-to-last
                        // rejection span; the conflict branch below widens the same span.
                        scan.RejectionCodes.Add(result);
                        scan.Rejections++;
                        scan.LastRejection = Max(scan.LastRejection, t);
                        if (!scan.FirstRejection.HasValue || t < scan.FirstRejection.Value)
                            scan.FirstRejection = t;
                        // Strips the colon that Response's \S+ can include; on PkResponse matches
                        // group 1 has no colon, so nothing changes.
                        scan.RejectingServers.Add(m.Groups[1].Value.TrimEnd(':'));
                    }
                    else if (result == "TOO_FREQUENT")
                    {
                        scan.TooFrequent++;
                        scan.LastTooFrequent = Max(scan.LastTooFrequent, t);
                    }
                }
                else if (PeerResponse.IsMatch(line) || ConflictResolved.IsMatch(line))
                {
                    // Peer responses and resolved conflicts count as accepted, but they are
                    // skipped whenever the line already matched Response or PkResponse.
                    scan.Accepted++;
                    scan.LastAccepted = Max(scan.LastAccepted, t);
                }
                // Checked apart from the response branch, so a conflict line shares the rejection
                // span with explicit rejections but adds to ConflictLines, not Rejections.
                if (Conflict.IsMatch(line))
                {
                    scan.ConflictLines++;
                    scan.LastRejection = Max(scan.LastRejection, t);
                    if (!scan.FirstRejection.HasValue || t < scan.FirstRejection.Value)
                        scan.FirstRejection = t;
                    Match serverMatch = ConflictServer.Match(line);
                    if (serverMatch.Success)
                        scan.RejectingServers.Add(serverMatch.Groups[1].Value);
                    Match idMatch = IdValue.Match(line);
                    if (idMatch.Success)
                        scan.Id = idMatch.Groups[1].Value;
                }
                // A generated id only fills scan.Id when no conflict line has set it yet, while
                // conflict lines overwrite it each time, so an id seen on a conflict line takes
                // priority.
                if ((m = GeneratedId.Match(line)).Success)
                {
                    // With >=, a later line carrying the same timestamp still updates the time.
                    if (!scan.IdGenerated.HasValue || t >= scan.IdGenerated.Value)
                    {
                        scan.IdGenerated = t;
                        if (scan.Id == null)
                            scan.Id = m.Groups[1].Value;
                    }
                }
                if (GeneratedKey.IsMatch(line))
                    scan.KeyGenerated = Max(scan.KeyGenerated, t);
                // registered=true also moves LastAccepted forward, so a status line can count as a
                // success for the "since" counts below.
                if ((m = Status.Match(line)).Success)
                {
                    bool registered = m.Groups[1].Value == "true";
                    if (registered)
                    {
                        scan.StatusRegistered++;
                        scan.LastAccepted = Max(scan.LastAccepted, t);
                    }
                    else
                    {
                        scan.StatusNotRegistered++;
                        scan.LastStatusNotRegistered = Max(scan.LastStatusNotRegistered, t);
                    }
                    // LastStatus and its flag follow the newest status line; on equal timestamps
                    // the later line in the text wins.
                    if (!scan.LastStatus.HasValue || t >= scan.LastStatus.Value)
                    {
                        scan.LastStatus = t;
                        scan.LastStatusRegistered = registered;
                    }
                }
                // The handshake pattern alone can match other lines, so the line must also carry
                // the health tag to be counted.
                if ((m = Handshake.Match(line)).Success
                    && line.IndexOf("[rendezvous-health]", StringComparison.Ordinal) >= 0)
                {
                    scan.HandshakeFailures++;
                    scan.LastHandshakeFailure = Max(scan.LastHandshakeFailure, t);
                    long ms;
                    if (m.Groups[1].Success && long.TryParse(m.Groups[1].Value, out ms))
                        scan.HandshakeElapsedMs = Math.Max(scan.HandshakeElapsedMs, ms);
                }
                if (TcpReadyLine.IsMatch(line)
                    && line.IndexOf("[rendezvous-health]", StringComparison.Ordinal) >= 0)
                    scan.TcpReady++;
                if ((m = UdpReply.Match(line)).Success)
                {
                    string server = m.Groups[1].Value;
                    DateTime old;
                    // Keeps the newest reply time for each distinct server token.
                    if (!scan.UdpReplies.TryGetValue(server, out old) || t > old)
                        scan.UdpReplies[server] = t;
                }
                if (Failure.IsMatch(line))
                    failures.Add(t);
                if (UdpTimeout.IsMatch(line))
                    udpTimeouts.Add(t);
                if (TcpConnected.IsMatch(line))
                    tcpConnected.Add(t);
                // Each TCP registration response is stored twice: once for the "since last
                // success" count and once for the recent-window answer count.
                if (TcpRegistration.IsMatch(line))
                {
                    tcpRegistrations.Add(t);
                    tcpAnswers.Add(t);
                }
                if ((m = TcpNotAnsweredLine.Match(line)).Success)
                    tcpNotAnswered.Add(Tuple.Create(t, m.Groups[1].Success ? m.Groups[1].Value : ""));
                if (PeerAnswerLine.IsMatch(line))
                    peerAnswers.Add(t);
                if (OwnTooFrequentLine.IsMatch(line))
                    ownTooFrequent.Add(t);
                // Addresses are only read from health or status lines, and Item3 records whether
                // the line used the "local_addr=" form, which AddressChange relies on.
                if ((line.IndexOf("[rendezvous-health]", StringComparison.Ordinal) >= 0
                    || line.IndexOf("[server-status]", StringComparison.Ordinal) >= 0)
                    && (m = LocalAddress.Match(line)).Success)
                {
                    string address = m.Groups[1].Value;
                    if (address != "0.0.0.0" && !address.StartsWith("127.", StringComparison.Ordinal))
                        addresses.Add(Tuple.Create(t, address, line.IndexOf("local_addr=", StringComparison.Ordinal) >= 0));
                }
                // A "connected" result stores seconds, for example elapsed_ms=2500 gives 2.5; any
                // other result word only raises ConnectFailed.
                if ((m = ConnectSummary.Match(line)).Success)
                {
                    if (m.Groups[2].Value == "connected")
                        scan.ConnectSeconds.Add(long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / 1000.0);
                    else
                        scan.ConnectFailed++;
                }
                // The newest update check wins; on an equal timestamp the later line replaces the
                // earlier one.
                if ((m = UpdateApi.Match(line)).Success
                    && !(scan.UpdateCheckedAt.HasValue && t < scan.UpdateCheckedAt.Value))
                {
                    scan.UpdateCheckedAt = t;
                    scan.UpdateCurrent = m.Groups[1].Value;
                    scan.UpdateLatest = m.Groups[2].Value;
                }
            }
            scan.Failures = failures.Count;
            // The *Since counts use a strict > against the last success, and with no success at
            // all they count every entry.
            DateTime since = scan.LastAccepted ?? DateTime.MinValue;
            scan.UdpTimeoutsSince = udpTimeouts.Count(x => x > since);
            scan.TcpConnectedSince = tcpConnected.Count(x => x > since);
            scan.TcpRegisteredSince = tcpRegistrations.Count(x => x > since);
            // With no timestamped line the window start stays at MinValue, since subtracting three
            // hours from MinValue would throw; otherwise it is three hours before the newest line.
            DateTime recent = latestLine == DateTime.MinValue ? DateTime.MinValue : latestLine - RecentWindow;
            List<Tuple<DateTime, string>> recentTcpLost = tcpNotAnswered.Where(x => x.Item1 >= recent).ToList();
            scan.TcpNotAnswered = recentTcpLost.Count;
            foreach (Tuple<DateTime, string> lost in recentTcpLost)
            {
                if (lost.Item2.Length > 0)
                    scan.TcpNotAnsweredServers.Add(lost.Item2);
            }
            if (recentTcpLost.Count > 0)
                scan.LastTcpNotAnswered = recentTcpLost.Max(x => x.Item1);
            // The count of TCP answers starts at the earliest recent unanswered line. For example,
            // with the newest line at 15:00 the window starts at 12:00; with unanswered lines at
            // 13:00 and 14:30, an answer at 12:30 is not counted but one at 13:10 is.
            DateTime problemFrom = recentTcpLost.Count > 0 ? recentTcpLost.Min(x => x.Item1) : recent;
            scan.TcpAnswers = tcpAnswers.Count(x => x >= recent && x >= problemFrom);
            scan.UdpTimeoutsRecent = udpTimeouts.Count(x => x >= recent);
            scan.PeerAnswers = peerAnswers.Count(x => x >= recent);
            scan.OwnTooFrequent = ownTooFrequent.Count(x => x >= recent);
            // Must run after the loop, since it needs every address entry; the failure split below
            // depends on the AddressChangedAt it sets.
            AddressChange(scan, addresses);
            if (scan.AddressChangedAt.HasValue)
            {
                // Failures at exactly the change time count as after the change, because only
                // strictly earlier ones fall before it.
                scan.FailuresBeforeChange = failures.Count(f => f < scan.AddressChangedAt.Value);
                scan.FailuresAfterChange = failures.Count - scan.FailuresBeforeChange;
            }
            return scan;
        }
        /// <summary>
        /// آخرین تغییر نشانی محلی برنامه را پیدا می‌کند.
        /// </summary>
        private static void AddressChange(RegistrationScan scan, List<Tuple<DateTime, string, bool>> addresses)
        {
            List<Tuple<DateTime, string, bool>> ordered = addresses.OrderBy(a => a.Item1).ToList();
            // Item3 marks entries read from "local_addr=" lines. The run of the newest local_addr
            // value is traced back to where it began (runStart). From there on only local_addr entries
            // are kept, while "local=" entries before runStart stay in. For example, local_addr A at
            // 10:00, B at 11:00 and 12:00, plus local=A at 11:30, gives one change from A to B at
            // 11:00, not a flip back to A.
            List<Tuple<DateTime, string, bool>> active = ordered.Where(a => a.Item3).ToList();
            if (active.Count > 0)
            {
                string newestAddress = active[active.Count - 1].Item2;
                int runIndex = active.Count - 1;
                while (runIndex > 0 && active[runIndex - 1].Item2 == newestAddress)
                    runIndex--;
                DateTime runStart = active[runIndex].Item1;
                ordered = ordered.Where(a => a.Item3 || a.Item1 < runStart).ToList();
            }
            // Walks backward and stops at the first neighbour pair that differs, so only the
            // newest change is reported; A, A, B, B gives A to B at the first B.
            for (int i = ordered.Count - 1; i > 0; i--)
            {
                if (ordered[i].Item2 != ordered[i - 1].Item2)
                {
                    scan.AddressChangedAt = ordered[i].Item1;
                    scan.AddressBefore = ordered[i - 1].Item2;
                    scan.AddressAfter = ordered[i].Item2;
                    return;
                }
            }
        }
        /// <summary>
        /// یافتهٔ ردّ شناسه، با تعداد ردّ، کد و سرور ردّکننده و مسیر برگشت به شناسهٔ قبلی.
        /// </summary>
        internal static string RejectedFinding(RegistrationScan scan)
        {
            string idPart = scan.MaskedId == null ? "شناسهٔ این رایانه" : "شناسهٔ این رایانه ("
                + scan.MaskedId + ")";
            // When only conflict lines were seen, no codes were recorded, so UUID_MISMATCH is
            // shown by default.
            string codes = scan.RejectionCodes.Count > 0 ? string.Join("، ", scan.RejectionCodes.ToArray()) : "UUID_MISMATCH";
            string servers = scan.RejectingServers.Count > 0
                ? "، از " + scan.RejectingServers.Count + " سرور" : "";
            // The count uses explicit rejections and falls back to the number of conflict lines
            // when there were none.
            string line = "سرورهای شناسه " + idPart + " را رد می‌کنند (" + codes + servers + "): "
                + "این شناسه روی سرور با کلید یا دستگاه دیگری ثبت شده است و تا رفع آن کسی نمی‌تواند به این رایانه وصل شود. "
                + "تعداد پاسخ رد: " + (scan.Rejections > 0 ? scan.Rejections : scan.ConflictLines) + "؛ "
                + "اولین بار " + RegistrationScan.Stamp(scan.FirstRejection)
                + "، آخرین بار " + RegistrationScan.Stamp(scan.LastRejection) + ".";
            // Adds the last success, or a note that none was found, so the reader can tell how
            // long the rejection has lasted.
            line += scan.LastAccepted.HasValue
                ? " آخرین ثبت موفق: " + RegistrationScan.Stamp(scan.LastAccepted) + "."
                : " در لاگ‌های بررسی‌شده ثبت موفقی دیده نشد.";
            if (scan.KeyGenerated.HasValue)
                line += " کلید این رایانه در " + RegistrationScan.Stamp(scan.KeyGenerated) + " تازه ساخته شده است.";
            return line;
        }
        /// <summary>
        /// راه حل ردّ شناسه، بسته به این‌که نسخهٔ نصب‌شده خودش کلید قبلی را برمی‌گرداند یا نه.
        /// </summary>
        internal static string RejectedSolution(Version installed)
        {
            string solution = "بستهٔ گزارش همین بررسی را برای پشتیبانی درسان بفرستید تا شناسه روی سرور بازنشانی شود. " +
                "تغییر اینترنت یا شبکه، و توقف و اجرای دوبارهٔ سرویس درسان‌دسک این مشکل را حل نمی‌کند (تنظیمات را هم پاک نکنید).";
            // The constant always parses, so fixedIn is never null and the comparison below is
            // well defined.
            Version fixedIn = ParseVersion(FixedInVersion);
            if (installed == null || installed < fixedIn)
                solution += " از نسخهٔ " + FixedInVersion + " به بعد، برنامه این حالت را خودکار درست می‌کند "
                    + "(اول کلید قبلی را برمی‌گرداند و اگر نشد، پس از حدود ۱۰ دقیقه شناسهٔ تازه می‌گیرد)؛ به‌روزرسانی به "
                    + FixedInVersion + " این مشکل را برطرف می‌کند.";
            else
                solution += " این نسخه خودش کلید قبلی را برمی‌گرداند و اگر نشد، حدود ۱۰ دقیقه پس از ردشدن شناسهٔ تازه می‌گیرد؛ اگر بیش از ۱۵ دقیقه ادامه داشت، بسته را بفرستید.";
            return solution;
        }
        /// <summary>
        /// یافتهٔ عدم ثبت، با آخرین وضعیت ثبت و تلاش های بی پاسخ آن.
        /// </summary>
        internal static string NotRegisteredFinding(RegistrationScan scan)
        {
            string line = "آخرین وضعیت ثبت در لاگ برنامه «ثبت‌نشده» است ("
                + RegistrationScan.Stamp(scan.LastStatusNotRegistered)
                + ") و پس از آن ثبت موفقی دیده نشد. ";
            if (scan.UdpBlockedTcpSilent)
                line += "ثبت از راه UDP بی‌پاسخ ماند (" + scan.UdpTimeoutsSince
                    + " بار پایان مهلت؛ این شبکه بستهٔ UDP را نمی‌رساند) و برنامه به TCP رفت؛ "
                    + "اتصال TCP " + scan.TcpConnectedSince + " بار برقرار شد، ولی هیچ پاسخ ثبتی از راه TCP نیامد. ";
            line += "سرور شناسه را رد نکرده است (پاسخ UUID_MISMATCH یا ID_EXISTS در لاگ نیست).";
            line += scan.LastAccepted.HasValue
                ? " آخرین ثبت موفق: " + RegistrationScan.Stamp(scan.LastAccepted) + "."
                : " در لاگ‌های بررسی‌شده ثبت موفقی دیده نشد.";
            return line;
        }
        /// <summary>
        /// راه حل عدم ثبت، بسته به نسخهٔ نصب‌شده.
        /// </summary>
        internal static string NotRegisteredSolution(RegistrationScan scan, Version installed)
        {
            // As in RejectedSolution, a null installed version counts as lacking the fix.
            bool fixNotInstalled = installed == null || installed < ParseVersion(FixedInVersion);
            // Only the case with UDP blocked and TCP silent gets version-specific advice; every
            // other case gets the general text at the end.
            if (scan.UdpBlockedTcpSilent)
            {
                if (!fixNotInstalled)
                    return "این شبکه بستهٔ UDP را نمی‌رساند و ثبت از راه TCP هم انجام نمی‌شود؛ "
                        + "بستهٔ گزارش همین بررسی را برای پشتیبانی درسان بفرستید. "
                        + "تا آن زمان، شبکه‌ای که UDP را برساند (مثلاً اینترنت ثابت به‌جای هات‌اسپات گوشی) کار می‌کند. "
                        + "شناسه را تغییر ندهید و تنظیمات را پاک نکنید.";
                return "این شبکه بستهٔ UDP را نمی‌رساند و ثبت از راه TCP در نسخه‌های پیش از "
                    + FixedInVersion + " (مانند 10.9.7) کار نمی‌کند؛ با به‌روزرسانی به "
                    + FixedInVersion + " درست می‌شود. تا آن زمان، شبکه‌ای که UDP را برساند "
                    + "(مثلاً اینترنت ثابت به‌جای هات‌اسپات گوشی) کار می‌کند. "
                    + "شناسه را تغییر ندهید و تنظیمات را پاک نکنید.";
            }
            // The general case with no network-specific cause points the reader to the connection
            // rows.
            return "ارتباط با سرور شناسه برقرار نیست؛ ردیف‌های ارتباط با سرور شناسه را ببینید. "
                + "شناسه را تغییر ندهید و تنظیمات را پاک نکنید. اگر چند دقیقه بعد هم ثبت نشد، بستهٔ گزارش را برای پشتیبانی درسان بفرستید.";
        }
        /// <summary>
        /// یافتهٔ پاسخ TOO_FREQUENT، با تعداد و زمان آخرین بار.
        /// </summary>
        internal static string TooFrequentFinding(RegistrationScan scan)
        {
            return "سرور شناسه " + scan.TooFrequent + " بار درخواست ثبت این رایانه را به‌خاطر تکرار زیاد موقتاً نپذیرفت (TOO_FREQUENT)؛ آخرین بار "
                + RegistrationScan.Stamp(scan.LastTooFrequent) + ".";
        }
        /// <summary>
        /// آیا تکرار زیاد TOO_FREQUENT، بدون ردّ صریح و بدون گم‌شدن پاسخ‌ها، نشان رایانهٔ کپی‌شده است.
        /// </summary>
        internal static bool LooksCloned(RegistrationScan scan)
        {
            // Null-safe; at least ten TOO_FREQUENT replies, with no explicit rejection and no lost
            // replies, are read as a second machine using the same id.
            return scan != null && !scan.Explicit && scan.TooFrequent >= CloneThreshold && !scan.RepliesLost;
        }
        /// <summary>
        /// راه حل پاسخ TOO_FREQUENT: رایانهٔ کپی‌شده، گم‌شدن پاسخ‌ها، یا پیامد ردّ شناسه.
        /// </summary>
        internal static string TooFrequentSolution(RegistrationScan scan)
        {
            // The order matters: clone advice first, then lost replies, then the explicit or
            // temporary text; LooksCloned is false whenever RepliesLost is set, so the second
            // branch is still reachable.
            if (LooksCloned(scan))
                return "این\u200Cهمه تکرار یعنی به احتمال زیاد رایانهٔ دیگری با همین شناسه هم\u200Cزمان روشن است؛ "
                    + "معمولاً وقتی ویندوز از روی رایانهٔ دیگری کپی (Clone / Ghost) شده باشد. "
                    + "۱) روی رایانه\u200Cهای دیگرِ همان شبکه یا سازمان، شناسهٔ درسان\u200Cدسک را نگاه کنید. "
                    + "۲) روی رایانهٔ دیگری که همین شناسه را دارد (نه این یکی)، ابزار عیب\u200Cیاب را اجرا کنید "
                    + "و «ابزارها ← تغییر شناسه (برای رایانهٔ کپی\u200Cشده)» را بزنید؛ "
                    + "شناسه از آدرس کارت شبکه ساخته می\u200Cشود و ابزار اگر آدرس کارت دستی تنظیم شده باشد آن را هم درست می\u200Cکند. "
                    + "حذف و نصب دوباره به\u200Cتنهایی شناسه را عوض نمی\u200Cکند. "
                    + "۳) شناسهٔ این رایانه را تغییر ندهید.";
            if (scan.RepliesLost)
                return MilelixReplyLoss.TooFrequentSolution();
            // Explicit rejections make TOO_FREQUENT a side effect of repeated retries; otherwise
            // it is treated as a short pause that clears on its own.
            return (scan.Explicit
                ? "این پاسخ نتیجهٔ تلاش\u200Cهای پیاپی برنامه برای ثبت شناسهٔ ردشده است و با حل ردیف «شناسه روی سرور پذیرفته نمی\u200Cشود» از بین می\u200Cرود. "
                : "این پاسخ موقت است و پس از یک دقیقه مکث در ثبت، خودش برطرف می\u200Cشود. ")
                + "به اینترنت ربطی ندارد و تغییر شبکه لازم نیست.";
        }
        /// <summary>
        /// یافتهٔ شکست دست‌دهی امن در ثبت از راه TCP.
        /// </summary>
        internal static string HandshakeFinding(RegistrationScan scan)
        {
            // Milliseconds become whole seconds through Math.Round, which rounds halves to even:
            // 18400 gives 18 and 18500 also gives 18; without a recorded time the text shows 18.
            return "برنامه " + scan.HandshakeFailures + " بار به سرور شناسه از راه TCP وصل شد ولی دست\u200Cدهی امن پس از "
                + (scan.HandshakeElapsedMs > 0 ? Math.Round(scan.HandshakeElapsedMs / 1000.0).ToString(CultureInfo.InvariantCulture) : "۱۸")
                + " ثانیه انتظار تمام نشد (tcp_handshake_failed / deadline has elapsed)"
                + (scan.TcpReady == 0 ? " و هیچ ثبت TCP موفقی دیده نشد" : "")
                + "؛ آخرین بار " + RegistrationScan.Stamp(scan.LastHandshakeFailure)
                + ". هر رویداد یک بار شمرده شده است (هر شکست سه خط لاگ دارد).";
        }
        /// <summary>
        /// راه حل ناسازگاری راه TCP: ثبت از راه TCP ناسازگار که اتصال TCP برقرار است.
        /// </summary>
        internal static string HandshakeSolution()
        {
            return "اتصال TCP برقرار می\u200Cشود، پس مشکل از اینترنت این رایانه نیست: "
                + "نسخهٔ برنامه و سرور در ثبت از راه TCP ناسازگارند و تغییر شبکه کمکی نمی\u200Cکند. "
                + "تا وقتی ثبت از راه UDP کار کند، اتصال\u200Cها برقرار است. "
                + "اگر رایانه آفلاین می\u200Cماند، بستهٔ گزارش را برای پشتیبانی بفرستید.";
        }
        /// <summary>
        /// یافتهٔ آخرین وضعیت ثبت در لاگ برنامه، یا null اگر معلوم نباشد.
        /// </summary>
        internal static string StateFinding(RegistrationScan scan)
        {
            // Registered is checked before Rejected, so a scan that qualifies for both reports the
            // registered state; if neither applies the result is null and no row is shown.
            if (scan.RegisteredNow)
                return "آخرین وضعیت در لاگ برنامه: شناسه" + (scan.MaskedId == null ? "" : " " + scan.MaskedId)
                    + " روی سرور ثبت شده است (" + RegistrationScan.Stamp(scan.LastAccepted) + ").";
            if (scan.Rejected)
                return "آخرین وضعیت در لاگ برنامه: شناسه روی سرور پذیرفته نشده است ("
                    + RegistrationScan.Stamp(scan.LastBad) + ").";
            return null;
        }
        /// <summary>
        /// یافتهٔ تغییر نشانی شبکه:<seealso cref="RegistrationScan.AddressChangedAt"/>.
        /// </summary>
        internal static string AddressChangeFinding(RegistrationScan scan)
        {
            // Returns null when AddressChange found no change, and the caller adds no row.
            if (!scan.AddressChangedAt.HasValue)
                return null;
            return "نشانی شبکهٔ برنامه در " + RegistrationScan.Stamp(scan.AddressChangedAt)
                + " از " + scan.AddressBefore + " به " + scan.AddressAfter + " تغییر کرد (کارت شبکه یا نشانی دیگر). "
                + "خطاهای ارتباط با سرور شناسه پیش از تغییر: " + scan.FailuresBeforeChange
                + "، پس از تغییر: " + scan.FailuresAfterChange + ".";
        }
        /// <summary>
        /// یافتهٔ سرور به‌روزرسانی‌ای که آخرین نسخه را قدیمی‌تر از نسخهٔ نصب‌شده اعلام می‌کند.
        /// </summary>
        internal static string UpdateServerFinding(RegistrationScan scan)
        {
            // Returns null unless the scan reports that the update server's latest version is
            // older than the installed one.
            if (!scan.UpdateServerOlder)
                return null;
            return "سرور به\u200Cروزرسانی درسان نسخهٔ " + scan.UpdateLatest + " را آخرین نسخه اعلام می\u200Cکند که از نسخهٔ نصب\u200Cشده ("
                + scan.UpdateCurrent + ") قدیمی\u200Cتر است (" + RegistrationScan.Stamp(scan.UpdateCheckedAt) + "). "
                + "این ایراد سمت سرور درسان است: نسخه\u200Cهای جدید به\u200Cروزرسانی خودکار دریافت نمی\u200Cکنند.";
        }
    }
}
