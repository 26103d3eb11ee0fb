using System.Globalization;

namespace PrilaVia
{
    // One server address (host and port) to probe, with where it was found.
    internal sealed class ReachEndpoint
    {
        internal string Host;
        internal int Port;
        /// <summary>
        /// Where the address came from: "app", "server", "built-in", "log", "saved" or "https".
        /// </summary>
        internal string Source;
        /// <summary>
        /// True for rendezvous (id server) entries on a port ending in 6.
        /// </summary>
        internal bool IdServer;
        /// <summary>
        /// For the NAT-test twin (port - 1) of an id server: the id server's port; 0 otherwise.
        /// </summary>
        internal int AuxOf;

        /// <summary>
        /// "host:port".
        /// </summary>
        internal string Text { get { return Host + ":" + Port.ToString(CultureInfo.InvariantCulture); } }
    }
}
