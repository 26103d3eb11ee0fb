using System;
using System.Globalization;
using System.Net;

namespace PrilaVia
{
    /// HTTP(S) requests for installer downloads and site links, one hop at a time (redirects are left to the caller).
    internal sealed class InstallerHttpTransport
    {
        private readonly int timeoutMs;

        internal InstallerHttpTransport(int timeoutMs)
        {
            this.timeoutMs = timeoutMs;
        }

        /// <summary>
        /// The proxy for every request of the tool: none in direct mode, the Windows proxy settings otherwise.
        /// </summary>
        internal static IWebProxy Proxy()
        {
            return UnifiedDirect.Enabled ? null : WebRequest.GetSystemWebProxy();
        }

        /// <summary>
        /// GET the address without following a redirect; the caller owns the response.
        /// </summary>
        internal InstallerHttpResponse OpenWithoutRedirect(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.AllowAutoRedirect = false;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.Proxy = Proxy();
            request.UserAgent = "PrilaVia";
            HttpWebResponse response;
            // An HTTP error status is an answer for the caller to judge, not a network fault.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ex.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)ex.Response;
            }
            DateTime date;
            var dateText = response.Headers[HttpResponseHeader.Date];
            return new InstallerHttpResponse
            {
                Status = (int)response.StatusCode,
                Location = response.Headers[HttpResponseHeader.Location],
                FinalAddress = response.ResponseUri == null ? url : response.ResponseUri.AbsoluteUri,
                ContentLength = response.ContentLength,
                Body = response.GetResponseStream(),
                Date = DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date)
                    ? date : (DateTime?)null
            };
        }
    }
}
