using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// The download endpoints this build may touch: the site itself, and the CDN host its own
    /// public download link redirects to, for files under <c>/storage/uploads/</c> only. The
    /// CDN host is learnt from the site at fetch time, so only the CDN's shape is fixed here:
    /// https, default port, no user part, no fragment.
    /// </summary>
    internal static class MilelixDownloadPolicy
    {
        /// <summary>
        /// Keep this lowercase: CdnHostFromRedirect compares the lowercased redirect host to it
        /// with ==, so a different case would stop the site itself being refused as a CDN host.
        /// </summary>
        internal const string Host = "dorsandesk.ir";

        /// <summary>
        /// The site's official /download/... links, probed to learn where the site itself
        /// redirects downloads today.
        /// </summary>
        internal static readonly string[] CdnProbeLinks = new string[]
        {
            "https://dorsandesk.ir/download/dorsandesk-windows-x64.msi",
            "https://dorsandesk.ir/download/dorsandesk-windows-x86_64.msi?os=windows&arch=x86_64&ext=msi"
        };

        private static readonly object CdnLock = new object();
        /// <summary>
        /// cdnProbed records that learning has run, even when it found nothing, so a failed search
        /// is not repeated.
        /// </summary>
        private static string cdnHost;
        private static bool cdnProbed;

        /// <summary>
        /// A lowercase DNS name of 4 to 200 characters in two or more labels, each 1 to 63
        /// characters with no hyphen at either end. "cdn.example.net" passes; "localhost" and
        /// "-a.net" do not.
        /// </summary>
        private static readonly Regex HostName = new Regex(
            @"\A(?=.{4,200}\z)[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)+\z",
            RegexOptions.CultureInvariant);

        /// <summary>The host the site's own /download/... link redirects to today, if learnt.</summary>
        internal static string CdnHost
        {
            // Read under the lock so a host set by LearnCdn or ResetCdn on another thread is seen.
            get { lock (CdnLock) return cdnHost; }
        }

        internal static void ResetCdn(string host)
        {
            lock (CdnLock)
            {
                cdnHost = host;
                // A non-null host is pinned without probing; null clears it and lets the next
                // LearnCdn probe again.
                cdnProbed = host != null;
            }
        }

        /// <summary>https://dorsandesk.ir exactly, default port, no user part, no fragment.</summary>
        internal static bool OriginAllowed(string address)
        {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri)
                && uri.Scheme == "https"
                && string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase)
                && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;
        }

        /// <summary>A file under the CDN host the site currently names, on that host, under <c>/storage/uploads/</c>.</summary>
        internal static bool CdnFileAllowed(string address)
        {
            string host = CdnHost;
            Uri uri;
            // With no host learnt, no CDN address passes; this check never triggers learning
            // itself.
            return host != null && Uri.TryCreate(address, UriKind.Absolute, out uri)
                && uri.Scheme == "https"
                && string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase)
                && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0
                && uri.AbsolutePath.StartsWith("/storage/uploads/", StringComparison.Ordinal);
        }

        internal static bool Allowed(string address)
        {
            return OriginAllowed(address) || CdnFileAllowed(address);
        }

        internal static void Require(string address)
        {
            if (!Allowed(address))
            {
                throw new InvalidOperationException(
                    "دانلود فقط از https://dorsandesk.ir (و میزبان رسمی دانلودی که خود سایت معرفی می‌کند) مجاز است؛ لینک مستقیم فایل باید روی همین دامنه‌ها قرار گیرد.");
            }
        }

        /// <summary>
        /// The host this redirect names, when it is the redirect the hop demands: from the
        /// site's own <c>/download/...</c> link, under https, on the default port, to
        /// <c>/storage/uploads/&lt;file&gt;</c> on another host whose name is more than one
        /// label. null otherwise.
        /// </summary>
        internal static string CdnHostFromRedirect(string link, int status, string location)
        {
            // && binds tighter than ||, so this rejects any non-redirect status and any blank
            // Location.
            if (status != 301 && status != 302 && status != 303 && status != 307 && status != 308
                || string.IsNullOrWhiteSpace(location))
            {
                return null;
            }
            Uri from;
            if (!Uri.TryCreate(link, UriKind.Absolute, out from)
                || from.Scheme != "https"
                || !string.Equals(from.Host, Host, StringComparison.OrdinalIgnoreCase)
                || !from.IsDefaultPort
                || !from.AbsolutePath.StartsWith("/download/", StringComparison.Ordinal))
            {
                return null;
            }
            Uri to;
            // A relative Location resolves against the link, so "/storage/uploads/x" lands on the
            // site itself and is refused by the host check below.
            if (!Uri.TryCreate(from, location.Trim(), out to)
                || to.Scheme != "https" || !to.IsDefaultPort || to.UserInfo.Length > 0 || to.Fragment.Length > 0
                || to.HostNameType != UriHostNameType.Dns
                || !to.AbsolutePath.StartsWith("/storage/uploads/", StringComparison.Ordinal))
            {
                return null;
            }
            string host = to.Host.ToLowerInvariant();
            // The site itself is not a CDN host; OriginAllowed covers that case.
            if (host == Host || !HostName.IsMatch(host))
            {
                return null;
            }
            return host;
        }

        /// <summary>
        /// True when this redirect may be followed: back onto the site itself, or from the
        /// site's own download link to a file on the CDN host the site currently names.
        /// </summary>
        internal static bool RedirectAllowed(string from, int status, string location)
        {
            Uri to;
            if (string.IsNullOrWhiteSpace(location) || !Uri.TryCreate(new Uri(from), location.Trim(), out to))
            {
                return false;
            }
            // Any hop back onto the site passes, whatever the status and wherever it came from.
            if (OriginAllowed(to.AbsoluteUri))
            {
                return true;
            }
            // Only the site may send a download to the CDN; CDN-to-CDN hops are refused.
            if (!OriginAllowed(from))
            {
                return false;
            }
            string host = CdnHostFromRedirect(from, status, location);
            if (host == null)
            {
                return false;
            }
            // The CDN host is learnt on first need. The redirect must name exactly that host, so a
            // well-formed redirect to any other host is still refused.
            string known = CdnHost ?? LearnCdn();
            return known != null
                && string.Equals(known, host, StringComparison.Ordinal)
                && CdnFileAllowed(to.AbsoluteUri);
        }

        internal static Func<string, InstallerHttpResponse> CdnProbe = delegate(string link)
        {
            return new InstallerHttpTransport(8000).OpenWithoutRedirect(link);
        };

        /// <summary>
        /// The CDN host the site is sending downloads to right now, learnt once from its
        /// <c>/download/...</c> links (<see cref="CdnProbeLinks"/>). A probe that fails or
        /// answers without a redirect is skipped; a redirect that names no valid CDN host ends
        /// the search.
        /// </summary>
        internal static string LearnCdn()
        {
            // Held for the whole search, so concurrent callers wait and all get the same answer.
            lock (CdnLock)
            {
                if (cdnProbed)
                {
                    return cdnHost;
                }
                // Set before probing, so a search that throws or finds nothing runs only once
                // until ResetCdn(null).
                cdnProbed = true;
                foreach (string link in CdnProbeLinks)
                {
                    InstallerHttpResponse response = null;
                    try
                    {
                        response = CdnProbe(link);
                        if (response == null)
                        {
                            // A missing answer moves on to the next link; an exception is
                            // swallowed the same way.
                            continue;
                        }
                        string host = CdnHostFromRedirect(link, response.Status, response.Location);
                        if (host != null)
                        {
                            cdnHost = host;
                            return host;
                        }
                        // Any other 3xx answer means the site redirects somewhere that is not an
                        // acceptable CDN, so the remaining links are not tried.
                        if (response.Status >= 300 && response.Status < 400)
                        {
                            return null;
                        }
                    }
                    catch (Exception) { }
                    finally
                    {
                        if (response != null)
                        {
                            response.Dispose();
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Follow the download through its redirects and return the final response. Only
        /// redirects allowed by <see cref="RedirectAllowed"/> are followed; a loop or too many
        /// hops is an error.
        /// </summary>
        internal static InstallerHttpResponse Follow(string address, Func<string, InstallerHttpResponse> open)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Hops 0 to 5 give six requests at most. A redirect on the last one throws below, so
            // at most five redirects are followed.
            for (int hop = 0; hop <= 5; hop++)
            {
                Require(address);
                // Loop detection compares exact address strings.
                if (!seen.Add(address))
                {
                    throw new IOException("حلقه تغییر مسیر دانلود شناسایی شد.");
                }
                InstallerHttpResponse response = open(address);
                try
                {
                    // The address the response reports is held to the same rule as the one
                    // requested.
                    Require(response.FinalAddress);
                    if (response.Status == 301 || response.Status == 302 || response.Status == 303
                        || response.Status == 307 || response.Status == 308)
                    {
                        if (hop == 5 || string.IsNullOrWhiteSpace(response.Location))
                        {
                            throw new IOException("تغییر مسیر دانلود معتبر نیست یا بیش از حد تکرار شده است.");
                        }
                        // A Location that cannot be resolved throws here; the catch still disposes
                        // the response.
                        Uri target = new Uri(new Uri(address), response.Location);
                        if (!RedirectAllowed(address, response.Status, response.Location))
                        {
                            // "about:blank" never passes Allowed, so this throws the same refusal
                            // as any other forbidden address.
                            Require("about:blank");
                        }
                        Require(target.AbsoluteUri);
                        address = target.AbsoluteUri;
                        // Each redirect response is disposed before the next hop. Only the final
                        // response reaches the caller, who then owns it.
                        response.Dispose();
                        continue;
                    }
                    return response;
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
            }
            throw new IOException("تغییر مسیر دانلود کامل نشد.");
        }
    }
}
