/*
 * Decides which release, if any, a repair reinstall may use, and words the outcome for the
 * operator. An update-server response is usable only when it has an installer address that passes
 * UnifiedUpdate.EditionFits and its version is not older than the installed one. Otherwise a site
 * release can be wrapped into the same response type, marked FromSite and never forced. When
 * neither qualifies, NoPackage explains which of the two causes applies.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Chaos.NaCl;
using Microsoft.Win32;

namespace PrilaVia
{
    internal static class MilelixRepairRelease
    {
        internal const string Stage = "به‌روزرسانی";

        internal const string DownloadPage = "dorsandesk.example/dorsandesk-download";

        /// <summary>
        /// A missing or broken install is queried as "0.0.0" instead of its recorded version, so
        /// the query does not carry a version from an install that cannot be trusted.
        /// </summary>
        internal static string Query(bool missing, bool broken, string installed)
        {
            return missing || broken ? "0.0.0" : installed;
        }

        internal static bool Usable(UnifiedVersionResponse api, string installed)
        {
            if (api == null || string.IsNullOrWhiteSpace(api.url) || !UnifiedUpdate.EditionFits(api.url))
                return false;
            return NotOlder(api.version, installed);
        }

        /// <summary>
        /// A blank installed version accepts any offer. A version that UnifiedUpdate.ParseVersion
        /// rejects with InvalidDataException makes the offer unacceptable, so an unparsable version
        /// never leads to an install.
        /// </summary>
        internal static bool NotOlder(string offered, string installed)
        {
            try
            {
                return string.IsNullOrWhiteSpace(installed) || UnifiedUpdate.ParseVersion(offered) >= UnifiedUpdate.ParseVersion(installed);
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// The server times are copied from the server response when there is one, and are
        /// otherwise 0 and null. The version is normalized so it matches the form the server
        /// returns.
        /// </summary>
        internal static UnifiedVersionResponse FromSite(SiteRelease site, UnifiedVersionResponse api, string installed)
        {
            if (site == null || string.IsNullOrWhiteSpace(site.Url) || !NotOlder(site.Version, installed))
                return null;
            return new UnifiedVersionResponse
            {
                version = UnifiedUpdate.NormalizeVersion(site.Version),
                url = site.Url,
                FromSite = true,
                is_force = false,
                server_time_unix = api == null ? 0 : api.server_time_unix,
                server_time = api == null ? null : api.server_time
            };
        }

        internal static string SiteLine(UnifiedVersionResponse api, string version)
        {
            return (api == null ? "سرور به‌روزرسانی پاسخ نداد" : "سرور به‌روزرسانی نشانی فایل نصب را نداد")
                + "؛ برای نصب دوباره، نسخهٔ " + version + " از سایت dalmeza دریافت و پس از تأیید امضای دیجیتال «Prinonex Soltarex Milelix» نصب می‌شود.";
        }

        // Tells the operator WHY no installer could be started and what to do next. Two
        // causes hide behind one empty result: the offered version is older than the
        // installed one, or neither the server nor the site offered an installer address.
        internal static string NoPackage(UnifiedVersionResponse api, SiteRelease site, string installed)
        {
            // Prefers the site's version. The server's version is used only when the server gave
            // an installer address. If the chosen version is older, a downgrade refusal is
            // reported; in every other case, the missing-address message is reported.
            string offered = site != null ? site.Version : (api != null && !string.IsNullOrWhiteSpace(api.url) ? api.version : null);
            if (offered != null && !NotOlder(offered, installed))
                return "آخرین نسخهٔ منتشرشده (" + offered + ") از نسخهٔ موجود روی این رایانه (" + installed + ") قدیمی‌تر است؛ برای نصب نشدن نسخهٔ پایین‌تر، نصب دوباره انجام نشد. با پشتیبانی dalmeza تماس بگیرید.";
            return "نشانی فایل نصب برای نصب دوبارهٔ dalmeza‌دسک نه از سرور به‌روزرسانی و نه از سایت dalmeza دریافت شد؛ نصب دوباره انجام نشد و dalmeza‌دسکِ فعلی دست نخورد. آخرین نسخه را از صفحهٔ دانلود سایت (" + DownloadPage + ") دریافت و نصب کنید.";
        }
    }
}
