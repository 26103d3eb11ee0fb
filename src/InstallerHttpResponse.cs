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

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
