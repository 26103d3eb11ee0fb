using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrilaVia
{
    /// Reads the newest release from the site's download links and chooses between it and the version API's answer.
    internal static class UnifiedSiteUpdate
    {
        /// <summary>The signer site packages must carry (the one MilelixRepairRelease.SiteLine names).</summary>
        internal const string Signer = "Prinonex Soltarex Milelix";

        /// <summary>Release files are named dorsandesk-&lt;version&gt;-&lt;arch&gt;.msi on the download host.</summary>
        private const string FilePrefix = "dorsandesk";

        private static readonly Regex FileVersion = new Regex(@"-(\d+(?:\.\d+){1,3})(?=[-.])", RegexOptions.CultureInvariant);

        /// <summary>
        /// The site's download link for this architecture and edition; null when none is published
        /// (32-bit multi-user).
        /// </summary>
        internal static string Link(bool x64, bool multiUser)
        {
            if (!x64) return multiUser ? null : "https://" + MilelixDownloadPolicy.Host + "/download/dorsandesk-windows-x86.msi";
            return "https://" + MilelixDownloadPolicy.Host + "/download/dorsandesk-windows-x86_64" + (multiUser ? "-server" : "") + ".msi";
        }

        /// <summary>
        /// Opens the site link (one hop at a time through open) and reads the release from the
        /// redirect target's file name. Null when the site has no such package (404).
        /// </summary>
        internal static SiteRelease Discover(Func<string, InstallerHttpResponse> open, bool x64, bool multiUser)
        {
            var link = Link(x64, multiUser);
            if (link == null) return null;
            int status;
            string location;
            using (var response = open(link))
            {
                if (response == null) throw new IOException("سایت آوند به درخواست نشانی دانلود پاسخی نداد.");
                status = response.Status;
                location = response.Location;
            }
            if (status == 404 || status == 410) return null;
            if (MilelixDownloadPolicy.CdnHostFromRedirect(link, status, location) == null
                || !MilelixDownloadPolicy.RedirectAllowed(link, status, location))
                throw new InvalidDataException("پیوند دانلود سایت آوند به میزبان دانلود پذیرفته\u200Cشده نرسید (HTTP " + status
                    + (string.IsNullOrWhiteSpace(location) ? "" : " → " + location.Trim()) + ").");
            Uri target;
            var name = ReleaseFile(link, location, out target);
            var match = name.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase) ? FileVersion.Match(name, FilePrefix.Length) : Match.Empty;
            if (!match.Success) throw new InvalidDataException("شمارهٔ نسخه از نام فایل دانلود سایت («" + name + "») خوانده نشد.");
            return new SiteRelease { Version = match.Groups[1].Value, Url = target.AbsoluteUri };
        }

        /// <summary>The file name a redirect from link leads to (unescaped), and the full target.</summary>
        internal static string ReleaseFile(string link, string location, out Uri target)
        {
            target = new Uri(new Uri(link), location.Trim());
            return Uri.UnescapeDataString(target.Segments[target.Segments.Length - 1]);
        }

        /// <summary>
        /// True for a network failure (worth a retry in the other transport mode).
        /// </summary>
        internal static bool Network(Exception error)
        {
            for (var e = error; e != null; e = e.InnerException)
            {
                var web = e as WebException;
                if (web != null) return web.Status != WebExceptionStatus.ProtocolError;
                if (e is System.Net.Sockets.SocketException) return true;
                if (e is InvalidDataException) return false;
                if (e is IOException) return true;
            }
            return false;
        }

        /// <summary>
        /// The raw multi_user_ids registry value, or null when absent.
        /// </summary>
        internal static string ReadMultiUserValue()
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = root.OpenSubKey(@"SOFTWARE\MilelixDesk"))
                {
                    var value = key == null ? null : key.GetValue("multi_user_ids");
                    if (value != null) return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return null;
        }

        /// <summary>
        /// Multi-user (one id per Windows user) is a server-edition install: a set value on a server OS.
        /// </summary>
        internal static bool MultiUserFromRegistry(string raw, bool serverOs)
        {
            if (!serverOs || string.IsNullOrWhiteSpace(raw)) return false;
            var text = raw.Trim();
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The release to install: the API's answer or a newer site release (FromSite set). The
        /// site wins when it is newer than the installed version and the API's answer is unusable
        /// (none, no address, wrong edition) or older than the site's.
        /// </summary>
        internal static UnifiedVersionResponse Choose(string current, UnifiedVersionResponse api, bool editionOk, SiteRelease site)
        {
            var fromSite = MilelixRepairRelease.FromSite(site, api, current);
            if (fromSite == null || !UnifiedUpdate.NeedsUpdate(current, fromSite)) return api;
            var apiUsable = api != null && !string.IsNullOrWhiteSpace(api.url) && editionOk;
            if (apiUsable && UnifiedUpdate.ParseVersion(fromSite.version) <= UnifiedUpdate.ParseVersion(api.version)) return api;
            return fromSite;
        }

        /// <summary>
        /// Persian note saying the site release was chosen, and why.
        /// </summary>
        internal static string Announcement(UnifiedVersionResponse api, bool editionOk, string version)
        {
            string why = api == null ? "سرور به\u200Cروزرسانی پاسخ نداد"
                : string.IsNullOrWhiteSpace(api.url) ? "سرور به\u200Cروزرسانی نشانی فایل نصب را نداد"
                : !editionOk ? "سرور به\u200Cروزرسانی بسته\u200Cای برای ویرایش دیگری از ویندوز اعلام کرد"
                : "نسخهٔ منتشرشده روی سایت از نسخهٔ اعلام\u200Cشدهٔ سرور (" + api.version + ") تازه\u200Cتر است";
            return why + "؛ نسخهٔ " + version + " از سایت آوند دریافت و پس از تأیید امضای دیجیتال «" + Signer + "» نصب می\u200Cشود.";
        }

        /// <summary>
        /// Persian warning: the server offers an edition this Windows cannot use.
        /// </summary>
        internal static string EditionMismatch(string version)
        {
            return "سرور به\u200Cروزرسانی نسخهٔ " + version + " را با بسته\u200Cای اعلام کرد که با ویرایش این نصب (عادی یا چندکاربرهٔ سرور) جور نیست و سایت آوند هم نسخهٔ تازه\u200Cتری نداشت؛ نصب انجام نشد. پشتیبانی آوند را در جریان بگذارید.";
        }

        /// <summary>
        /// Persian warning: a site package was not installed, with the reason.
        /// </summary>
        internal static string NotInstalled(string version, string reason)
        {
            return "نسخهٔ " + version + " از سایت آوند نصب نشد" + (string.IsNullOrWhiteSpace(reason) ? "." : ": " + reason.Trim())
                + " آوند\u200Cدسکِ فعلی دست نخورد.";
        }

        /// <summary>
        /// For a site release, a Persian refusal when the package's Authenticode signature is not
        /// valid or its signer is not the expected one; null when the package is acceptable.
        /// </summary>
        internal static string SignerProblem(MilelixPackageInfo package, bool siteRelease)
        {
            if (!siteRelease) return null;
            var signer = package == null ? null : package.Signer;
            var name = signer == null ? null : Regex.Match(signer, @"(?:^|,)\s*CN=(""[^""]*""|[^,]*)").Groups[1].Value.Trim('"', ' ');
            if (string.IsNullOrEmpty(name) && signer != null) name = signer.Trim();
            var valid = package != null && package.SignatureStatus == MilelixPackageInfo.Valid;
            if (valid && string.Equals(name, Signer, StringComparison.OrdinalIgnoreCase)) return null;
            if (!valid && !string.IsNullOrWhiteSpace(signer))
                return "امضای دیجیتال فایل نصب دریافت\u200Cشده از سایت («" + signer.Trim() + "») معتبر نیست (" + package.SignatureStatus + ")؛ برای امنیت نصب نشد.";
            return "فایل نصب دریافت\u200Cشده از سایت " + (string.IsNullOrWhiteSpace(signer) ? "امضای دیجیتال ندارد" : "را «" + signer.Trim() + "» امضا کرده است")
                + "، نه «" + Signer + "»؛ برای امنیت نصب نشد.";
        }
    }
}
