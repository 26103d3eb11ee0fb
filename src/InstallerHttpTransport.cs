using System;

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
        /// GET the address without following a redirect; the caller owns the response.
        /// </summary>
        internal InstallerHttpResponse OpenWithoutRedirect(string url)
        {
            throw new NotImplementedException();
        }
    }
}
