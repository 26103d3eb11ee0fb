using System;
using System.IO;

namespace PrilaVia
{
    /// One HTTP answer opened without following redirects: status, Location, the address answered and the body; the owner disposes it.
    internal sealed class InstallerHttpResponse : IDisposable
    {
        internal int Status;
        /// <summary>
        /// The Location header as sent, or null.
        /// </summary>
        internal string Location;
        /// <summary>
        /// The address this answer came from.
        /// </summary>
        internal string FinalAddress;
        /// <summary>
        /// The response body; null when there is none.
        /// </summary>
        internal Stream Body;
        /// <summary>
        /// Content-Length, or -1 when the server sent none.
        /// </summary>
        internal long ContentLength = -1;
        /// <summary>
        /// The server's Date header (UTC), or null when absent; UnifiedClock compares it with the local clock.
        /// </summary>
        internal DateTime? Date;

        public void Dispose()
        {
            // Closing the body stream also releases the connection of the answer behind it.
            var body = Body;
            Body = null;
            if (body != null) body.Dispose();
        }
    }
}
