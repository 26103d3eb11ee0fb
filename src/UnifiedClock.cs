using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;

namespace PrilaVia
{
    /// Checks the Windows clock and time service before the version request, and resyncs it when asked to repair.
    internal static class UnifiedClock
    {
        /// <summary>
        /// Largest offset from a server's clock still taken as correct: beyond it TLS checks and
        /// signed answers start to fail.
        /// </summary>
        internal const double MaxOffsetSeconds = 300;

        /// <summary>A server time recorded by the version check counts for this long.</summary>
        private static readonly TimeSpan RecordValid = TimeSpan.FromMinutes(10);

        private static readonly object Gate = new object();
        private static double? recordedOffset;
        private static readonly Stopwatch recordedAge = new Stopwatch();

        /// <summary>
        /// Remembers the offset read from the version API's server_time_unix, so a scan soon after
        /// needs no other probe. The age is kept on a monotonic timer, untouched by clock changes.
        /// </summary>
        internal static void Record(double offsetSeconds)
        {
            lock (Gate)
            {
                recordedOffset = offsetSeconds;
                recordedAge.Restart();
            }
        }

        /// <summary>
        /// Persian text for an offset (local minus server, in seconds).
        /// </summary>
        internal static string DescribeOffset(double offsetSeconds)
        {
            var seconds = Math.Abs(offsetSeconds);
            var amount = seconds >= 120
                ? Math.Round(seconds / 60).ToString(CultureInfo.InvariantCulture) + " دقیقه"
                : Math.Round(seconds).ToString(CultureInfo.InvariantCulture) + " ثانیه";
            if (seconds < 1) return "ساعت ویندوز با زمان سرور یکی است";
            return "ساعت ویندوز " + amount + (offsetSeconds > 0 ? " جلوتر از" : " عقب\u200Cتر از") + " زمان سرور است";
        }

        /// <summary>
        /// The clock check the scan reports: the offset from the version API's recent server time,
        /// else from the Date header of the version API or the site.
        /// </summary>
        internal static TimeVerification Verify()
        {
            bool tls;
            return Verify(out tls);
        }

        /// <summary>tls is set when a probe failed on the secure channel, as a skewed clock makes it.</summary>
        private static TimeVerification Verify(out bool tls)
        {
            tls = false;
            lock (Gate)
            {
                if (recordedOffset.HasValue && recordedAge.Elapsed < RecordValid)
                    return Judge(recordedOffset.Value, "server_time سرور به\u200Cروزرسانی");
            }
            var failures = new System.Collections.Generic.List<string>();
            foreach (var address in new[] { UnifiedUpdate.Endpoint, "https://" + MilelixDownloadPolicy.Host + "/" })
            {
                try
                {
                    using (var response = new InstallerHttpTransport(10000).OpenWithoutRedirect(address))
                    {
                        var now = DateTime.UtcNow;
                        if (response.Date.HasValue) return Judge((now - response.Date.Value).TotalSeconds, "سرآیند Date از " + new Uri(address).Host);
                        failures.Add(new Uri(address).Host + ": سرآیند Date نداشت");
                    }
                }
                catch (Exception ex)
                {
                    var web = ex as WebException;
                    tls |= web != null && (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure);
                    failures.Add(SafeHost(address) + ": " + ex.GetBaseException().Message);
                }
            }
            return new TimeVerification
            {
                State = TimeVerificationState.ProbeFailed,
                Message = "زمان سرور برای مقایسه با ساعت ویندوز خوانده نشد (" + string.Join("؛ ", failures.ToArray()) + ").",
                Source = "سرور به\u200Cروزرسانی و سایت"
            };
        }

        private static string SafeHost(string address)
        {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri) ? uri.Host : address;
        }

        private static TimeVerification Judge(double offset, string source)
        {
            var large = Math.Abs(offset) > MaxOffsetSeconds;
            return new TimeVerification
            {
                State = large ? TimeVerificationState.OffsetTooLarge : TimeVerificationState.Verified,
                OffsetSeconds = offset,
                Source = source,
                Message = DescribeOffset(offset) + (large
                    ? "؛ با این اختلاف اتصال امن به سرورها رد می\u200Cشود. ساعت، تاریخ و منطقهٔ زمانی ویندوز را درست کنید."
                    : " (منبع: " + source + ").")
            };
        }

        /// <summary>
        /// repair=false prepares the clock before the run; repair=true forces a resync after a
        /// clock-skew failure or a scan that found a large offset.
        /// </summary>
        internal static MaintenanceResult Ensure(bool repair)
        {
            var result = new MaintenanceResult();
            bool tls;
            var before = Verify(out tls);
            result.Log("Clock check: " + before.State + "; offset=" + (before.OffsetSeconds.HasValue ? before.OffsetSeconds.Value.ToString("0.#", CultureInfo.InvariantCulture) + " s" : "-") + "; source=" + before.Source);
            if (!repair && before.State == TimeVerificationState.Verified)
            {
                result.Success = true;
                result.Message = before.Message;
                return result;
            }
            // A probe refused on the secure channel may be the skewed clock itself, so it resyncs too.
            if (!repair && before.State == TimeVerificationState.ProbeFailed && !tls)
            {
                result.Message = before.Message;
                return result;
            }
            string failure = Resync(result);
            if (failure != null)
            {
                result.Message = "همگام\u200Cسازی ساعت از سرویس زمان ویندوز انجام نشد: " + failure
                    + (before.State == TimeVerificationState.OffsetTooLarge ? " " + before.Message : "");
                return result;
            }
            lock (Gate) recordedOffset = null;
            result.Changed = true;
            var after = Verify();
            result.Log("Clock after resync: " + after.State + "; offset=" + (after.OffsetSeconds.HasValue ? after.OffsetSeconds.Value.ToString("0.#", CultureInfo.InvariantCulture) + " s" : "-"));
            result.Success = after.State != TimeVerificationState.OffsetTooLarge;
            result.Message = "ساعت ویندوز با سرویس زمان ویندوز همگام شد"
                + (before.OffsetSeconds.HasValue ? " (پیش از آن: " + DescribeOffset(before.OffsetSeconds.Value) + ")" : "") + "؛ "
                + (after.State == TimeVerificationState.ProbeFailed ? "مقایسهٔ دوباره با سرور ممکن نشد." : after.Message);
            return result;
        }

        /// <summary>
        /// Starts the Windows time service and forces a resync; null on success, else the reason.
        /// </summary>
        private static string Resync(MaintenanceResult result)
        {
            var step = "net start w32time";
            try
            {
                var w32tm = NativeServerReach.System32("w32tm.exe");
                var start = DiagnosticEngine.RunCommand(NativeServerReach.System32("net.exe"), "start w32time", 30000);
                // Exit 2 means the service was already running.
                result.Log("net start w32time: exit=" + start.ExitCode + " " + (start.Output ?? "").Trim());
                step = "w32tm /resync /force";
                var resync = DiagnosticEngine.RunCommand(w32tm, "/resync /force", 30000);
                result.Log("w32tm /resync /force: exit=" + resync.ExitCode + (resync.TimedOut ? " (timed out)" : "") + " " + (resync.Output ?? "").Trim());
                if (resync.TimedOut) return "فرمان w32tm در مهلت پاسخ نداد.";
                if (resync.ExitCode != 0) return "فرمان w32tm با کد " + resync.ExitCode + " پایان یافت" + (string.IsNullOrWhiteSpace(resync.Output) ? "." : ": " + resync.Output.Trim());
                return null;
            }
            catch (Exception ex)
            {
                result.Log("Time resync failed (" + step + "): " + ex.GetBaseException().Message);
                return "فرمان " + step + " اجرا نشد: " + ex.GetBaseException().Message;
            }
        }
    }
}
