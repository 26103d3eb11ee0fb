using System;

namespace PrilaVia
{
    // One row of the Windows routing table ("route print"), active or persistent.
    internal sealed class RouteEntry
    {
        internal string Destination;
        internal string Mask;
        internal string Gateway;
        /// <summary>
        /// Interface address; null for persistent rows.
        /// </summary>
        internal string Interface;
        internal int Metric;
        internal bool Persistent;

        /// <summary>
        /// True when the route has no next-hop router (gateway "On-link").
        /// </summary>
        internal bool OnLink { get { throw new NotImplementedException(); } }

        /// <summary>
        /// The route as one line for the report.
        /// </summary>
        internal string Text { get { throw new NotImplementedException(); } }
    }
}
