namespace PrilaVia
{
    // Result of one TCP connect attempt to a ReachEndpoint.
    internal sealed class ReachProbe
    {
        internal ReachEndpoint Endpoint;
        /// <summary>
        /// The IPv4 address that was tried; null when the name did not resolve.
        /// </summary>
        internal string Ip;
        internal bool Ok;
        internal bool DnsFailed;
        /// <summary>
        /// Winsock error code (e.g. 10060, 10061, 10065); 0 on success.
        /// </summary>
        internal int Error;
        internal string ErrorName;
        /// <summary>
        /// Time the attempt took, in milliseconds.
        /// </summary>
        internal long Ms;
    }
}
