using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrilaVia
{
    /// Asks the version API for the newest release and turns its answer into an install plan for this architecture and edition.
    internal static class UnifiedUpdate
    {
        internal const string DefaultEndpoint = "https://api.desk-vendor.example/api/version";

        /// <summary>
        /// The version API address; replaced by --update-endpoint=URL.
        /// </summary>
        internal static string Endpoint = DefaultEndpoint;

        /// <summary>
        /// The package architecture chosen by the last Check or Check64; null before either ran.
        /// </summary>
        internal static bool? TargetX64;

        internal static bool AllowServerEdition;
        internal static bool RequireServerEdition;

        private const string EndpointArgument = "--update-endpoint=";

        /// <summary>
        /// The address given as --update-endpoint=URL (exact, case-sensitive prefix; the first one
        /// counts), or null when the argument is absent. Anything but an absolute http(s) address
        /// throws InvalidDataException.
        /// </summary>
        internal static string EndpointFromArguments(string[] args)
        {
            if (args == null)
            {
                return null;
            }
            foreach (string argument in args)
            {
                if (argument == null || !argument.StartsWith(EndpointArgument, StringComparison.Ordinal))
                {
                    continue;
                }
                string value = argument.Substring(EndpointArgument.Length).Trim();
                Uri uri;
                if (value.Length == 0
                    || !Uri.TryCreate(value, UriKind.Absolute, out uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    || string.IsNullOrEmpty(uri.Host))
                {
                    throw new InvalidDataException("نشانی سرور به\u200Cروزرسانی در گزینهٔ --update-endpoint معتبر نیست: «" + value
                        + "»؛ یک نشانی کامل http یا https لازم است.");
                }
                return value;
            }
            return null;
        }

        private static readonly Regex VersionText = new Regex(@"\A\d+(?:\.\d+){0,3}", RegexOptions.CultureInvariant);
        private static readonly Regex Arch64 = new Regex(@"x86_64|x64|amd64|win64", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Arch32 = new Regex(@"x86|i[36]86|win32", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex ServerName = new Regex(@"-server(?=[-_.]|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static UnifiedVersionRequest Request(string version, string osVersion, bool x64)
        {
            return new UnifiedVersionRequest
            {
                version = string.IsNullOrWhiteSpace(version) ? "0.0.0" : version.Trim(),
                os_version = osVersion,
                arch = x64 ? "x86_64" : "x86"
            };
        }

        /// <summary>
        /// Posts the request to Endpoint. A skewed clock throws UnifiedClockSkewException, a
        /// rejected answer InvalidDataException.
        /// </summary>
        internal static UnifiedVersionResponse Check(UnifiedVersionRequest request)
        {
            var http = (HttpWebRequest)WebRequest.Create(Endpoint);
            http.Method = "POST";
            http.ContentType = "application/json";
            http.Accept = "application/json";
            http.Timeout = 20000;
            http.ReadWriteTimeout = 20000;
            http.Proxy = InstallerHttpTransport.Proxy();
            http.UserAgent = "PrilaVia";
            using (var body = http.GetRequestStream())
                new DataContractJsonSerializer(typeof(UnifiedVersionRequest)).WriteObject(body, request);
            HttpWebResponse response;
            try { response = (HttpWebResponse)http.GetResponse(); }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ex.Response is HttpWebResponse)
            {
                var status = (int)((HttpWebResponse)ex.Response).StatusCode;
                // Gateway errors come from a proxy or front that could not reach the API: a network fault.
                if (status == 502 || status == 503 || status == 504) throw;
                ex.Response.Close();
                throw new InvalidDataException("سرور به\u200Cروزرسانی درخواست را با کد HTTP " + status + " رد کرد.", ex);
            }
            var text = new MemoryStream();
            using (response)
            using (var stream = response.GetResponseStream())
                stream.CopyTo(text);
            var received = DateTime.UtcNow;
            UnifiedVersionResponse answer;
            try
            {
                text.Position = 0;
                answer = (UnifiedVersionResponse)new DataContractJsonSerializer(typeof(UnifiedVersionResponse)).ReadObject(text);
            }
            catch (SerializationException ex) { throw new InvalidDataException("پاسخ سرور به\u200Cروزرسانی JSON معتبر نیست.", ex); }
            if (answer == null) throw new InvalidDataException("پاسخ سرور به\u200Cروزرسانی خالی است.");
            answer.FromSite = false;
            DateTime server;
            double? offset = null;
            if (answer.server_time_unix > 0)
                offset = (received - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds - answer.server_time_unix;
            else if (DateTime.TryParse(answer.server_time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out server))
                offset = (received - server).TotalSeconds;
            if (offset.HasValue)
            {
                UnifiedClock.Record(offset.Value);
                if (Math.Abs(offset.Value) > UnifiedClock.MaxOffsetSeconds)
                    throw new UnifiedClockSkewException(UnifiedClock.DescribeOffset(offset.Value) + "؛ پیش از بررسی نسخه باید ساعت ویندوز درست شود.", offset.Value);
            }
            if (string.IsNullOrWhiteSpace(answer.version)) throw new InvalidDataException("پاسخ سرور به\u200Cروزرسانی شمارهٔ نسخه ندارد.");
            answer.version = NormalizeVersion(answer.version);
            ParseVersion(answer.version);
            return answer;
        }

        internal static MilelixUpdatePlan CreatePlan(string current, UnifiedVersionResponse response)
        {
            if (response == null || string.IsNullOrWhiteSpace(response.url))
                throw new InvalidDataException("سرور به\u200Cروزرسانی نشانی فایل نصب را نداد.");
            var url = response.url.Trim();
            MilelixDownloadPolicy.Require(url);
            var x64 = TargetX64 ?? Environment.Is64BitOperatingSystem;
            var extension = PackageExtension(url, x64, AllowServerEdition, RequireServerEdition);
            var minimum = ParseVersion(response.version);
            var plan = new MilelixUpdatePlan
            {
                InstallerUrl = url,
                InstallerFileName = "MilelixDesk-" + NormalizeVersion(response.version) + "-" + (x64 ? "x86_64" : "x86") + extension,
                DetectedVersion = current,
                MinimumVersion = minimum,
                ArchitectureLabel = (x64 ? "x86_64" : "x86") + (ServerName.IsMatch(FileName(url)) ? " server" : ""),
                RequireAuthenticodeSignature = true,
                SiteRelease = response.FromSite
            };
            // Copies with a removal command are replaced by the install; the others are only known.
            // The caller's detected version stands, an unknown one too.
            plan.AddInstalled();
            plan.DetectedVersion = current;
            return plan;
        }

        /// <summary>
        /// True when the offered release is newer than current; an unreadable current version
        /// counts as older. is_force makes the install required, it never replays the same build.
        /// </summary>
        internal static bool NeedsUpdate(string current, UnifiedVersionResponse response)
        {
            if (response == null) return false;
            var offered = ParseVersion(response.version);
            Version installed;
            try { installed = ParseVersion(current); }
            catch (InvalidDataException) { return true; }
            return offered > installed;
        }

        /// <summary>
        /// The leading dotted number of a version text ("v1.4.2 beta" gives "1.4.2"); text without
        /// one is returned trimmed, and null stays null.
        /// </summary>
        internal static string NormalizeVersion(string version)
        {
            if (version == null) return null;
            var text = version.Trim();
            if (text.StartsWith("v", StringComparison.OrdinalIgnoreCase)) text = text.Substring(1);
            var match = VersionText.Match(text);
            return match.Success ? match.Value : version.Trim();
        }

        /// <summary>
        /// Throws InvalidDataException for text that is not a version. Missing parts count as 0,
        /// so "1.4" equals "1.4.0.0".
        /// </summary>
        internal static Version ParseVersion(string version)
        {
            var text = NormalizeVersion(version);
            var parts = new int[4];
            var pieces = string.IsNullOrEmpty(text) || !VersionText.IsMatch(text) || VersionText.Match(text).Length != text.Length
                ? null : text.Split('.');
            for (var i = 0; pieces != null && i < pieces.Length; i++)
                if (!int.TryParse(pieces[i], NumberStyles.None, CultureInfo.InvariantCulture, out parts[i])) pieces = null;
            if (pieces == null) throw new InvalidDataException("«" + version + "» شمارهٔ نسخهٔ معتبری نیست.");
            return new Version(parts[0], parts[1], parts[2], parts[3]);
        }

        /// <summary>
        /// Persian text for a failed request or download.
        /// </summary>
        internal static string DescribeFailure(Exception error)
        {
            if (error is UnifiedClockSkewException || error is InvalidDataException) return error.Message;
            var web = error as WebException;
            if (web != null)
            {
                switch (web.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure: return "نام سرور پیدا نشد (DNS پاسخ نداد یا اینترنت وصل نیست).";
                    case WebExceptionStatus.ProxyNameResolutionFailure: return "نام پروکسی ویندوز پیدا نشد؛ تنظیمات پروکسی را بررسی کنید.";
                    case WebExceptionStatus.ConnectFailure: return "اتصال به سرور برقرار نشد (اینترنت، فایروال یا پروکسی را بررسی کنید).";
                    case WebExceptionStatus.Timeout: return "سرور در مهلت مقرر پاسخ نداد.";
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure: return "اتصال امن (TLS) به سرور برقرار نشد؛ ساعت ویندوز و نرم\u200Cافزارهای بررسی ترافیک را بررسی کنید.";
                    case WebExceptionStatus.ProtocolError:
                        var http = web.Response as HttpWebResponse;
                        // A status judged by the tool itself (e.g. the installer download) has no response but says it in its text.
                        if (http == null) return web.Message;
                        return "سرور خطای HTTP " + ((int)http.StatusCode).ToString(CultureInfo.InvariantCulture) + " برگرداند.";
                }
                return "ارتباط با سرور قطع شد: " + web.GetBaseException().Message;
            }
            if (error is IOException) return "خطای ارتباط یا فایل: " + error.GetBaseException().Message;
            return error.GetBaseException().Message;
        }

        /// <summary>
        /// True for a failure worth one automatic retry.
        /// </summary>
        internal static bool IsTransient(Exception error)
        {
            if (error is UnifiedClockSkewException || error is InvalidDataException) return false;
            var web = error as WebException;
            if (web == null) return error is IOException;
            switch (web.Status)
            {
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.NameResolutionFailure:
                    return true;
                case WebExceptionStatus.ProtocolError:
                    var http = web.Response as HttpWebResponse;
                    return http != null && (int)http.StatusCode >= 502 && (int)http.StatusCode <= 504;
            }
            return false;
        }

        private static string FileName(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) throw new InvalidDataException("نشانی فایل نصب معتبر نیست: " + url);
            return Uri.UnescapeDataString(uri.Segments[uri.Segments.Length - 1]);
        }

        /// <summary>
        /// Whether the package address fits this Windows edition (server/multi-user rules): the
        /// server edition only where allowed, the regular one only where not required. A missing
        /// address has no edition to refuse.
        /// </summary>
        internal static bool EditionFits(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return true;
            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return false;
            return ServerName.IsMatch(Uri.UnescapeDataString(uri.Segments[uri.Segments.Length - 1])) ? AllowServerEdition : !RequireServerEdition;
        }

        /// <summary>
        /// Checks the package address against architecture and edition and returns its file
        /// extension; throws InvalidDataException when it does not fit.
        /// </summary>
        internal static string PackageExtension(string url, bool x64, bool allowServerEdition, bool requireServerEdition)
        {
            var name = FileName(url);
            var extension = Path.GetExtension(name).ToLowerInvariant();
            if (extension != ".msi" && extension != ".exe")
                throw new InvalidDataException("فایل نصب «" + name + "» بستهٔ MSI یا EXE نیست.");
            bool? named64 = Arch64.IsMatch(name) ? true : Arch32.IsMatch(name) ? false : (bool?)null;
            if (named64.HasValue && named64.Value != x64)
                throw new InvalidDataException("فایل نصب «" + name + "» برای " + (named64.Value ? "۶۴" : "۳۲") + " بیتی است، ولی نسخهٔ " + (x64 ? "۶۴" : "۳۲") + " بیتی لازم است.");
            var server = ServerName.IsMatch(name);
            if (server && !allowServerEdition)
                throw new InvalidDataException("فایل نصب «" + name + "» نسخهٔ سرور (چندکاربره) است و برای این ویندوز مناسب نیست.");
            if (!server && requireServerEdition)
                throw new InvalidDataException("نسخهٔ نصب\u200Cشده چندکاربره است، ولی فایل نصب «" + name + "» نسخهٔ عادی است.");
            return extension;
        }

        /// <summary>
        /// Whether the executable is a 64-bit image; null when there is none or it cannot be read.
        /// </summary>
        internal static bool? ExecutableIs64(string executable)
        {
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable)) return null;
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(executable)))
                {
                    if (reader.BaseStream.Length < 64 || reader.ReadUInt16() != 0x5A4D) return null;
                    reader.BaseStream.Position = 0x3C;
                    var header = reader.ReadInt32();
                    if (header <= 0 || header > reader.BaseStream.Length - 6) return null;
                    reader.BaseStream.Position = header;
                    if (reader.ReadUInt32() != 0x00004550) return null;
                    switch (reader.ReadUInt16())
                    {
                        case 0x8664: case 0xAA64: return true;
                        case 0x014C: return false;
                        default: return null;
                    }
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// The package architecture: the installed executable's when known, otherwise Windows'.
        /// </summary>
        internal static bool PackageX64(bool? executable64, bool windows64)
        {
            return windows64 && (executable64 ?? true);
        }

        /// <summary>
        /// Windows Server (full or core), from the installation type Windows records.
        /// </summary>
        internal static bool ServerOs()
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                var type = key == null ? null : key.GetValue("InstallationType") as string;
                return type != null && type.StartsWith("Server", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Persian note about the server edition after a successful install; null when none applies.
        /// </summary>
        internal static string ServerEditionNote(bool serverOs, bool fresh, string url)
        {
            var server = !string.IsNullOrWhiteSpace(url) && ServerName.IsMatch(FileName(url));
            if (server)
                return "نسخهٔ سرور (چندکاربرهٔ) آوند\u200Cدسک نصب شد؛ هر کاربرِ این ویندوز شناسهٔ جداگانهٔ خود را دارد.";
            if (serverOs && fresh)
                return "روی ویندوز سرور نسخهٔ عادی آوند\u200Cدسک نصب شد که یک شناسه برای همهٔ کاربران دارد؛ اگر چند کاربر هم\u200Cزمان از این سرور استفاده می\u200Cکنند، نسخهٔ سرور را از پشتیبانی آوند بخواهید.";
            return null;
        }
    }
}
