using System;
using System.Globalization;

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
        internal bool OnLink { get { return string.Equals((Gateway ?? "").Trim(), "On-link", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// The route as one line for the report.
        /// </summary>
        internal string Text
        {
            get
            {
                return Destination + " mask " + Mask + " gateway " + Gateway + (Interface == null ? "" : " interface " + Interface) +
                    " metric " + Metric.ToString(CultureInfo.InvariantCulture) + (Persistent ? " persistent" : "");
            }
        }
    }
}
