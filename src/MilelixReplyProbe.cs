using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PrilaVia
{
    // آزمون پاسخ سرورهای شناسهٔ درسان به این رایانه.
    //
    // آزمون روی سرورهای شناسه‌ای انجام می‌شود که اتصال TCP به آن‌ها موفق
    // بوده است (از هر گروه حداکثر دو نشانی و در کل حداکثر هشت نشانی):
    //   - TCP: یک اتصال باز می‌شود؛ اگر سِروِر Key_Exchange (فیلد ۲۵) بفرستد
    //     ثبت می‌شود؛ سپس درخواست آزمون NAT فرستاده می‌شود و پاسخ آن
    //     (فیلد ۲۱) انتظار کشیده می‌شود.
    //   - UDP: به همان نشانی سه بار درخواست ثبت کلید با شناسهٔ ساختگی و
    //     کلید صفر فرستاده می‌شود؛ پاسخ فیلد ۱۶ شمرده می‌شود.
    // دادهٔ واقعی (شناسه یا کلید عمومی) فرستاده نمی‌شود.
    internal static class MilelixReplyProbe
    {
        internal const string Stage = "پاسخ سرورهای شناسهٔ درسان";

        // شماره فیلدهای پیام‌های سرور شناسه:
        internal const int Field_RegisterPkResponse = 16; // پاسخ ثبت شناسه
        internal const int Field_TestNatResponse = 21;    // پاسخ آزمون NAT
        internal const int Field_KeyExchange = 25;        // شروع رمزنگاری
        internal const string ProbeId = "probe";          // شناسهٔ کوتاه ساختگی

        /// <summary>
        /// This is also the number of sends an exchange needs before Decide counts its UDP result.
        /// </summary>
        internal const int UdpTries = 3;                  // شمار تلاش‌های UDP
        internal const int PerGroup = 2;                  // سقف نشانی از هر گروه
        /// <summary>
        /// This also limits how many targets Run tests in parallel.
        /// </summary>
        internal const int MaxTargets = 8;                // سقف کل آزمون‌ها

        // ==================== فریم‌بندی (قرارداد RustDesk) ===================
        // سرآیند طول متغیر (۱ تا ۴ بایت؛ دو بیت پایین = شمار بایت‌ها منهای یک)
        // پیش از بسته قرار می‌گیرد.
        internal static byte[] Frame(byte[] payload)
        {
            int n = payload.Length;
            byte[] header;
            // Example: a 10-byte payload gives the single header byte 40 (0x28). A 100-byte
            // payload gives v = 401 (0x191), so the header is 0x91 0x01.
            if (n <= 0x3F) header = new[] { (byte)(n << 2) };
            else if (n <= 0x3FFF) { int v = (n << 2) | 0x1; header = new[] { (byte)v, (byte)(v >> 8) }; }
            else if (n <= 0x3FFFFF) { int v = (n << 2) | 0x2; header = new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16) }; }
            else { int v = (n << 2) | 0x3; header = new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) }; }
            return header.Concat(payload).ToArray();
        }

        // جدا کردن بسته‌های کامل از بافر؛ بخش خوانده‌شده از بافر برداشته
        // می‌شود. طول بیش از ۱ مگابایت بافر را خالی می‌کند.
        internal static List<byte[]> Unframe(List<byte> buffer)
        {
            var frames = new List<byte[]>();
            while (buffer.Count > 0)
            {
                // The low two bits of the first byte give the header length minus one; for
                // example, 0x91 0x01 decodes to 0x191 >> 2 = 100.
                int unit = (buffer[0] & 0x3) + 1;
                if (buffer.Count < unit) break;
                long value = 0;
                for (int i = 0; i < unit; i++) value |= (long)buffer[i] << (8 * i);
                value >>= 2;
                // An oversized length discards every pending byte, including any frames after it.
                if (value > 1048576) { buffer.Clear(); break; }
                // An incomplete frame stays in the buffer until more bytes arrive.
                if (buffer.Count < unit + value) break;
                frames.Add(buffer.Skip(unit).Take((int)value).ToArray());
                buffer.RemoveRange(0, (int)(unit + value));
            }
            return frames;
        }

        // ================= بسته‌ها (بازتاب RendezvousMessage) ================
        internal static byte[] TestNatRequest()
        {
            // RendezvousMessage.test_nat_request = 20:
            //   message oneof: 20: TestNatRequest {1: serial=0}
            return new byte[] { (byte)(20 << 3 | 2), 0x01, 0x00 };
        }

        internal static byte[] ShortIdRegisterPk()
        {
            // RegisterPk: 1: "probe", 2: "milelix-unified-p",
            //             3: public key = 32 بایت صفر. message oneof: 15.
            var body = new List<byte>();
            var id = System.Text.Encoding.ASCII.GetBytes(ProbeId);
            // Each length is written as one byte, so each part must stay under 128 bytes. Here the
            // body is 7 + 20 + 34 = 61 bytes, and the whole message is 63.
            body.Add(1 << 3 | 2); body.Add((byte)id.Length); body.AddRange(id);
            var uuid = System.Text.Encoding.ASCII.GetBytes("milelix-unified-p");
            body.Add(2 << 3 | 2); body.Add((byte)uuid.Length); body.AddRange(uuid);
            body.Add(3 << 3 | 2); body.Add(32); body.AddRange(new byte[32]);
            var message = new List<byte> { (byte)(15 << 3 | 2), (byte)body.Count };
            message.AddRange(body);
            return message.ToArray();
        }

        // ================ تفسیر پاسخ: شماره فیلد ریشه پاسخ ===================
        // شماره فیلد نخستین کلید پیام، فقط اگر از نوع طول‌دار باشد؛ در غیر این
        // صورت صفر.
        internal static int TopField(byte[] message)
        {
            if (message == null || message.Length == 0) return 0;
            long value = 0; int shift = 0;
            // The key is read as a varint of at most 5 bytes. For example, 0x82 0x01 gives 130,
            // which is wire type 2, field 16.
            for (int i = 0; i < message.Length && i < 5; i++)
            {
                value |= (long)(message[i] & 0x7F) << shift;
                if ((message[i] & 0x80) == 0)
                {
                    // Keys with a wire type other than length-delimited give 0, the same as an
                    // empty or unterminated key.
                    if ((value & 0x7) != 2) return 0;
                    return (int)(value >> 3);
                }
                shift += 7;
            }
            return 0;
        }

        // ===================== گزینش مقصدها و جمع‌بست =======================
        internal static List<ReachProbe> Targets(IList<ReachProbe> probes)
        {
            var chosen = new List<ReachProbe>();
            // Only successful probes of main ID-server endpoints that have an IP are used. A null
            // list gives no targets.
            var usable = (probes ?? new ReachProbe[0]).Where(p =>
                p.Ok && p.Ip != null && p.Endpoint.IdServer && p.Endpoint.AuxOf == 0).ToList();
            foreach (var group in usable.GroupBy(p =>
                MilelixServers.IsLegacy(p.Ip) ? "legacy" : p.Endpoint.Source))
            {
                int taken = 0;
                foreach (var p in group)
                {
                    if (taken >= PerGroup || chosen.Count >= MaxTargets) break;
                    // An IP is taken once across all groups, whatever its port.
                    if (!chosen.Any(c => c.Ip == p.Ip)) { chosen.Add(p); taken++; }
                }
                if (taken == 0 && chosen.Count < MaxTargets)
                {
                    // از این گروه نشانی تازه‌ای برداشته نشد: نخستین نشانی که
                    // IP و درگاهش هنوز برگزیده نشده گرفته می‌شود.
                    var alt = group.FirstOrDefault(x => !chosen.Any(c => c.Ip == x.Ip && c.Endpoint.Port == x.Endpoint.Port));
                    if (alt != null) chosen.Add(alt);
                }
            }
            return chosen;
        }

        internal static ReplyVerdict Decide(IList<ReplyExchange> exchanges)
        {
            // With no TCP connection at all, the result is NotTested, and a null list is treated
            // as empty.
            var connected = (exchanges ?? new ReplyExchange[0]).Where(x => x.TcpConnected).ToList();
            if (connected.Count == 0) return ReplyVerdict.NotTested;
            int replied = connected.Count(x => x.TcpAnswered), total = connected.Count;
            bool anySilent = replied < total;
            // TCP outcomes are checked first, so UDP is only judged when every connected server
            // answered over TCP.
            if (replied == 0) return ReplyVerdict.TcpLost;
            if (anySilent) return ReplyVerdict.TcpPartial;
            // Only exchanges that finished all UdpTries sends are judged; a send failure stops the
            // UDP loop early, so that target is left out here rather than counted as lost.
            var udpTested = exchanges.Where(x => x.UdpSent >= UdpTries).ToList();
            if (udpTested.Count > 0)
            {
                if (udpTested.All(x => x.UdpAnswered == 0)) return ReplyVerdict.UdpLost;
                // Counts of {0,1} give UdpFirstOnly, but {2,0} falls through to Ok, because one
                // target with a second answer breaks the "at most one" rule.
                if (udpTested.All(x => x.UdpAnswered <= 1) && udpTested.Any(x => x.UdpAnswered == 1))
                    return ReplyVerdict.UdpFirstOnly;
            }
            return ReplyVerdict.Ok;
        }

        // شدت ردیف برای هر نتیجه.
        internal static DiagnosticLevel Level(ReplyVerdict v)
        {
            switch (v)
            {
                case ReplyVerdict.TcpLost: return DiagnosticLevel.Error;
                case ReplyVerdict.TcpPartial:
                case ReplyVerdict.UdpFirstOnly:
                case ReplyVerdict.UdpLost: return DiagnosticLevel.Warning;
                case ReplyVerdict.Ok: return DiagnosticLevel.Ok;
                // NotTested and any other value are shown as Info.
                default: return DiagnosticLevel.Info;
            }
        }

        internal static string Finding(ReplyVerdict v, IList<ReplyExchange> exchanges)
        {
            // exchanges must not be null. The server list shows only endpoints where TCP connected.
            var connected = exchanges.Where(e => e.TcpConnected).ToList();
            string all = string.Join("، ", connected.Select(e => e.Endpoint.Text).ToArray());
            switch (v)
            {
                case ReplyVerdict.TcpLost:
                    return "اتصال TCP به " + connected.Count + " سرور شناسه (" + all + ") برقرار شد، ولی هیچ پاسخی از آن‌ها به این رایانه نرسید (آزمون پروتکل درسان‌دسک: درخواست آزمون NAT بی‌پاسخ ماند" +
                        (exchanges.Any(e => e.UdpSent > 0) ? "؛ UDP: " + string.Join("، ", exchanges.Where(e => e.UdpSent > 0).Select(e => e.UdpAnswered + " از " + e.UdpSent).ToArray()) + " پاسخ" : "") +
                        "). پاسخ سرورهای درسان‌دسک به این رایانه نمی‌رسد؛ فایروال، مودم، VPN یا فیلتری روی این شبکه یا این رایانه جلوی آن را گرفته است.";
                case ReplyVerdict.TcpPartial:
                    return "از این سرورهای شناسه پاسخی نرسید: " + string.Join("، ", connected.Where(e => !e.TcpAnswered).Select(e => e.Endpoint.Text).ToArray()) + "؛ از " + connected.Count(e => e.TcpAnswered) + " سرور دیگر پاسخ رسید. اتصال TCP به همه برقرار بود.";
                case ReplyVerdict.UdpFirstOnly:
                    return "پاسخ TCP همهٔ " + connected.Count + " سرور شناسه رسید، ولی از راه UDP فقط پاسخ اول هر اتصال رسید (" +
                        string.Join("، ", exchanges.Where(e => e.UdpSent > 0).Select(e => e.Endpoint.Text + ": " + e.UdpAnswered + " از " + e.UdpSent).ToArray()) +
                        "). شبکه یا فیلتری پاسخ‌های بعدی UDP را می‌گیرد؛ برنامه به TCP می‌رود ولی آماده‌شدن شناسه و اتصال کندتر می‌شود.";
                case ReplyVerdict.UdpLost:
                    return "پاسخ TCP همهٔ " + connected.Count + " سرور شناسه رسید، ولی هیچ پاسخ UDP نرسید. برنامه از راه TCP کار می‌کند، ولی آماده‌شدن شناسه و اتصال کندتر است.";
                case ReplyVerdict.Ok:
                    return "سرورهای شناسه به درخواست آزمون پروتکل درسان‌دسک پاسخ دادند (" + connected.Count + " سرور: " + all + "؛ TCP و UDP).";
                default:
                    return "آزمون پروتکل با سرورهای شناسه انجام نشد (اتصال TCP به هیچ سرور شناسه‌ای برقرار نشد).";
            }
        }

        internal static string Steps(ReplyVerdict v)
        {
            switch (v)
            {
                case ReplyVerdict.TcpLost: return MilelixReplyLoss.Steps();
                case ReplyVerdict.TcpPartial:
                    return "یک بار با اینترنت دیگری (مثلاً هات‌اسپات گوشی) امتحان کنید. اگر فقط روی این شبکه است، مدیر شبکه ارتباط دوطرفه با 203.0.113.11، 203.0.113.12، 203.0.113.13، 203.0.113.14، 203.0.113.15، 203.0.113.16، 203.0.113.17، 203.0.113.18، 203.0.113.19، 203.0.113.20، 203.0.113.21، 203.0.113.22 و 203.0.113.23 " + MilelixServers.PortRule + " را باز کند.";
                case ReplyVerdict.UdpFirstOnly:
                case ReplyVerdict.UdpLost:
                    return "مودم یا روتر را یک بار خاموش و روشن کنید و VPN یا فیلترشکن را ببندید. در شبکهٔ اداره، مدیر شبکه پاسخ‌های UDP درگاه‌های 11116، 12116، 21116، 22116، 23116، 31116، 32116 و 41116 را از 203.0.113.11، 203.0.113.12، 203.0.113.13، 203.0.113.14، 203.0.113.15، 203.0.113.16، 203.0.113.17، 203.0.113.18، 203.0.113.19، 203.0.113.20، 203.0.113.21، 203.0.113.22 و 203.0.113.23 باز کند (در Application Control یا IPS، RustDesk / Remote Access را مسدود نکند).";
                case ReplyVerdict.Ok: return "در این بخش اقدامی لازم نیست.";
                default: return "ردیف «دسترسی به سرورهای درسان‌دسک» را ببینید.";
            }
        }
    }

    // اجرای عملی: برای هر نشانی یک اتصال TCP و سه تلاش UDP، هر کدام با
    // مهلت مشخص.
    internal static class NativeReplyProbe
    {
        internal const int ConnectMs = 3000;     // اتصال TCP
        internal const int KeyOfferMs = 1200;    // مهلت انتظار Key_Exchange پس از اتصال
        internal const int AnswerMs = 2500;      // مهلت پاسخ TCP به درخواست آزمون NAT
        internal const int UdpWaitMs = 800;      // مهلت هر پاسخ UDP در هر تلاش

        // آزمون همهٔ مقصدها به‌طور هم‌زمان؛ برای هر مقصد TCP در یک وظیفهٔ
        // بلندعمر و UDP هم‌زمان با آن اجرا می‌شود. نتیجهٔ هر مقصد در گزارش
        // نوشته می‌شود.
        internal static List<ReplyExchange> Run(IList<ReachProbe> probes, Action<string> log)
        {
            var targets = MilelixReplyProbe.Targets(probes);
            var results = new ReplyExchange[targets.Count];
            Parallel.For(0, targets.Count, new ParallelOptions { MaxDegreeOfParallelism = MilelixReplyProbe.MaxTargets }, (int i) =>
            {
                var x = new ReplyExchange { Endpoint = targets[i].Endpoint, Ip = targets[i].Ip };
                // TCP runs on its own thread so the UDP tries (up to 3 × 800 ms) overlap it. TCP
                // can take up to 3000 + 1200 + 2500 = 6700 ms per target. The two sides write
                // separate fields of x.
                var tcpTask = Task.Factory.StartNew(() => Tcp(x), TaskCreationOptions.LongRunning);
                Udp(x);
                tcpTask.Wait();
                // Results are stored by index, so they keep the order of targets whatever order
                // the workers finish in.
                results[i] = x;
            });
            foreach (var x in results) log("Reach exchange " + x.Detail);
            return results.ToList();
        }

        private static void Tcp(ReplyExchange x)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    var connect = socket.BeginConnect(new IPEndPoint(IPAddress.Parse(x.Ip), x.Endpoint.Port), null, null);
                    // 10060 is the Winsock connection-timeout code, recorded when BeginConnect
                    // does not finish within ConnectMs.
                    if (!connect.AsyncWaitHandle.WaitOne(ConnectMs)) { x.TcpError = 10060; return; }
                    socket.EndConnect(connect);
                    x.TcpConnected = true;

                    // The buffer is shared by both reads, so a partial frame left after the first
                    // read is completed by the second.
                    var buffer = new List<byte>();
                    // پیام پیش از درخواست: فیلد ۲۵ (پیشنهاد رمزگذاری)
                    foreach (var f in Read(socket, buffer, KeyOfferMs, delegate (byte[] frame)
                    {
                        return MilelixReplyProbe.TopField(frame) == MilelixReplyProbe.Field_KeyExchange;
                    }))
                        if (MilelixReplyProbe.TopField(f) == MilelixReplyProbe.Field_KeyExchange) x.KeyOffer = true;

                    socket.Send(MilelixReplyProbe.Frame(MilelixReplyProbe.TestNatRequest()));
                    foreach (var f in Read(socket, buffer, AnswerMs, delegate (byte[] frame)
                    {
                        return MilelixReplyProbe.TopField(frame) == MilelixReplyProbe.Field_TestNatResponse;
                    }))
                    {
                        int top = MilelixReplyProbe.TopField(f);
                        if (top == MilelixReplyProbe.Field_TestNatResponse) x.TestNatAnswered = true;
                        // A late Key_Exchange that arrives after the request is still recorded.
                        if (top == MilelixReplyProbe.Field_KeyExchange) x.KeyOffer = true;
                    }
                    // Shutdown errors are ignored so that a peer that has already closed does not
                    // count as a failure.
                    try { socket.Shutdown(SocketShutdown.Both); } catch { }
                }
            }
            catch (SocketException ex) { if (!x.TcpConnected) x.TcpError = ex.NativeErrorCode; }
            catch { if (!x.TcpConnected) x.TcpError = -1; }
            finally { x.TcpMs = sw.ElapsedMilliseconds; }
        }

        // خواندن بسته‌های کامل تا رسیدن بسته‌ای که done را برآورده کند، یا
        // پایان مهلت، یا بسته شدن اتصال.
        private static List<byte[]> Read(Socket socket, List<byte> buffer, int ms, Func<byte[], bool> done)
        {
            var frames = new List<byte[]>();
            var sw = Stopwatch.StartNew();
            var chunk = new byte[4096];
            while (sw.ElapsedMilliseconds < ms)
            {
                int left = (int)(ms - sw.ElapsedMilliseconds);
                // Poll takes microseconds. Math.Max keeps the wait at 1 ms or more even when the
                // deadline has just passed.
                if (!socket.Poll(Math.Max(1, left) * 1000, SelectMode.SelectRead)) break;
                int got;
                try { got = socket.Receive(chunk); } catch (SocketException) { break; }
                // Zero bytes means the peer closed the connection.
                if (got <= 0) break;
                for (int i = 0; i < got; i++) buffer.Add(chunk[i]);
                var batch = MilelixReplyProbe.Unframe(buffer);
                frames.AddRange(batch);
                // All frames read are returned, including ones that do not match, so the caller
                // can look for other fields in them.
                if (batch.Any(done)) break;
            }
            return frames;
        }

        private static void Udp(ReplyExchange x)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting the UDP socket fixes the peer, so the plain Send and Receive
                    // calls can be used without an address.
                    socket.Connect(new IPEndPoint(IPAddress.Parse(x.Ip), x.Endpoint.Port));
                    byte[] request = MilelixReplyProbe.ShortIdRegisterPk();
                    var chunk = new byte[2048];
                    for (int attempt = 0; attempt < MilelixReplyProbe.UdpTries; attempt++)
                    {
                        // A failed send ends all remaining tries and records UdpError, so UdpSent
                        // stays below UdpTries.
                        socket.Send(request); x.UdpSent++;
                        var wait = Stopwatch.StartNew();
                        while (wait.ElapsedMilliseconds < NativeReplyProbe.UdpWaitMs)
                        {
                            int left = (int)(NativeReplyProbe.UdpWaitMs - wait.ElapsedMilliseconds);
                            if (!socket.Poll(Math.Max(1, left) * 1000, SelectMode.SelectRead)) break;
                            int got;
                            // A receive error only ends this try's wait; the next attempt still
                            // sends.
                            try { got = socket.Receive(chunk); } catch (SocketException) { break; }
                            var packet = chunk.Take(got).ToArray();
                            // Datagrams of another type are skipped while the window lasts. At
                            // most one answer counts per try, so UdpAnswered never exceeds UdpSent
                            // or 3.
                            if (MilelixReplyProbe.TopField(packet) != MilelixReplyProbe.Field_RegisterPkResponse) continue;
                            x.UdpAnswered++;
                            break;
                        }
                    }
                }
            }
            catch (SocketException ex) { x.UdpError = ex.NativeErrorCode; }
            catch { x.UdpError = -1; }
            finally { x.UdpMs = sw.ElapsedMilliseconds; }
        }
    }
}
