using System.Collections.Generic;

namespace PrilaVia
{
    // Everything recorded about one unreachable server address, judged by MilelixServerReach.Decide.
    internal sealed class ReachFacts
    {
        /// <summary>
        /// The server address that does not connect.
        /// </summary>
        internal string Ip;
        internal List<ReachProbe> Probes = new List<ReachProbe>();
        /// <summary>
        /// Number of other server endpoints that did connect.
        /// </summary>
        internal int WorkingEndpoints;
        internal TraceResult Trace;
        /// <summary>
        /// Trace to the reference address (MilelixServerReach.Reference).
        /// </summary>
        internal TraceResult Reference;
        internal List<RouteEntry> CoveringRoutes = new List<RouteEntry>();
        internal List<string> DefaultGateways = new List<string>();
        internal bool DefaultRouteViaVpn;
        internal List<FirewallBlock> FirewallBlocks = new List<FirewallBlock>();
        internal List<string> OwnAddresses = new List<string>();
        internal List<string> SecurityProducts = new List<string>();
        /// <summary>
        /// Names of VPN / virtual adapters.
        /// </summary>
        internal List<string> Vpn = new List<string>();

        // A Windows firewall rule that blocks the address.
        internal sealed class FirewallBlock
        {
            internal string Name;
            /// <summary>
            /// The rule's own identifier (Get-NetFirewallRule's Name), used to disable it.
            /// </summary>
            internal string Id;
        }
    }
}
