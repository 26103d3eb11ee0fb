using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// Finds and downloads this tool's own published release from the site.
    /// </summary>
    internal static class ToolUpdater
    {
        /// <summary>The site link that redirects to the newest tool release (see notes/CONTRACT.md).</summary>
        internal const string Link = "https://" + MilelixDownloadPolicy.Host + "/download/prilavia-windows.exe";

        /// <summary>The release file name on the download host: prilavia-&lt;version&gt;.exe.</summary>
        private static readonly Regex FileName = new Regex(@"\Aprilavia-(\d+(?:\.\d+){1,3})\.exe\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The newest release as the site names it: the Link is opened without following (open
        /// is one hop), and only a redirect MilelixDownloadPolicy accepts, to a file named
        /// prilavia-&lt;version&gt;.exe, counts. Null when the site has no release (404 or 410, as
        /// UnifiedSiteUpdate.Discover reads it); throws when the site answers anything else.
        /// </summary>
        internal static ToolRelease Find(Func<string, InstallerHttpResponse> open)
        {
            using (InstallerHttpResponse response = open(Link))
            {
                if (response.Status == 404 || response.Status == 410) return null;
                if (response.Status < 300 || response.Status >= 400)
                    throw new IOException("the site answered " + response.Status + " instead of a redirect to the release");
                if (!MilelixDownloadPolicy.RedirectAllowed(Link, response.Status, response.Location))
                    throw new InvalidOperationException("redirect refused by the download policy: " + response.Location);
                Uri target;
                string file = UnifiedSiteUpdate.ReleaseFile(Link, response.Location, out target);
                Match match = FileName.Match(file);
                if (!match.Success)
                    throw new InvalidDataException("the release file name carries no version: " + file);
                return new ToolRelease { Version = match.Groups[1].Value, Url = target.AbsoluteUri, FileName = file };
            }
        }

        /// <summary>Versions compared with missing parts as 0, so 3.6.8 equals 3.6.8.0.</summary>
        internal static int Compare(string a, string b)
        {
            return UnifiedUpdate.ParseVersion(a).CompareTo(UnifiedUpdate.ParseVersion(b));
        }

        /// <summary>
        /// Downloads the release, reporting 0..100 through progress, and returns the local path of
        /// the new executable. The file is handed back only when its Authenticode signature is
        /// valid (and by this copy's own signer when this copy is signed) and its file version is
        /// the release's; otherwise it is deleted and the refusal thrown.
        /// </summary>
        internal static string Download(ToolRelease release, Action<int> progress)
        {
            // A fresh folder per download, like the installer's, so nothing is reused or shared.
            string folder = Path.Combine(Path.GetTempPath(), "PrilaVia-Update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Path.GetFileName(release.FileName));
            try
            {
                var transport = new InstallerHttpTransport(45000);
                using (InstallerHttpResponse response = MilelixDownloadPolicy.Follow(release.Url, transport.OpenWithoutRedirect))
                {
                    if (response.Status != 200 || response.Body == null)
                        throw new IOException("the download host answered " + response.Status);
                    release.Length = response.ContentLength;
                    long received = 0;
                    int shown = -1;
                    var buffer = new byte[81920];
                    using (FileStream file = File.Create(path))
                    {
                        int read;
                        while ((read = response.Body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            file.Write(buffer, 0, read);
                            received += read;
                            int percent = release.Length > 0 ? (int)Math.Min(100, received * 100 / release.Length) : 0;
                            if (percent != shown) { shown = percent; progress(percent); }
                        }
                    }
                    if (release.Length >= 0 && received != release.Length)
                        throw new IOException("download incomplete: " + received + " of " + release.Length + " bytes");
                }
                progress(100);
                CheckSigner(path);
                string fileVersion = FileVersionInfo.GetVersionInfo(path).FileVersion;
                Version parsed;
                if (!Version.TryParse((fileVersion ?? "").Trim(), out parsed) || Compare(parsed.ToString(), release.Version) != 0)
                    throw new InvalidDataException("نسخهٔ فایل دریافت‌شده (" + (fileVersion ?? "-") + ") با نسخهٔ منتشرشده (" + release.Version + ") یکی نیست.");
                return path;
            }
            catch
            {
                try { Directory.Delete(folder, true); } catch (Exception) { }
                throw;
            }
        }

        /// <summary>
        /// Refuses a file whose Authenticode signature is not valid or cannot be checked (as a site
        /// package is checked, by InspectPackage), or signed by someone other than the signer of
        /// this running copy (when it is signed).
        /// </summary>
        private static void CheckSigner(string path)
        {
            MilelixDeskUpdater.InspectPackage(path, true, null, true);
            X509Certificate signer;
            try { signer = X509Certificate.CreateFromSignedFile(path); }
            catch (Exception error)
            {
                throw new InvalidDataException("فایل دریافت‌شده امضای دیجیتال معتبر ندارد: " + error.GetBaseException().Message);
            }
            X509Certificate own = null;
            try { own = X509Certificate.CreateFromSignedFile(Assembly.GetExecutingAssembly().Location); }
            catch (Exception) { }
            if (own != null && !string.Equals(own.Subject, signer.Subject, StringComparison.Ordinal))
                throw new InvalidDataException("امضاکنندهٔ فایل دریافت‌شده (" + signer.Subject + ") با امضاکنندهٔ همین ابزار یکی نیست.");
        }
    }
}
