using System.Collections.Generic;

namespace PrilaVia
{
    // What NativeLocalFilter.Collect found on this PC that can filter traffic: security products, WFP providers,
    // VPN / proxy services, programs and adapters, the proxy setting and the HTTPS probes.
    internal sealed class LocalFilterFacts
    {
        internal List<string> SecurityProducts = new List<string>();
        /// <summary>
        /// Third-party WFP provider names from "netsh wfp show state".
        /// </summary>
        internal List<string> WfpProviders = new List<string>();
        /// <summary>
        /// True when the WFP state file was read.
        /// </summary>
        internal bool WfpRead;
        /// <summary>
        /// Why the WFP state was not read (timeout, no file, error); null when it was.
        /// </summary>
        internal string WfpNote;
        internal List<string> VpnProxyServices = new List<string>();
        internal List<string> VpnProxyPrograms = new List<string>();
        internal List<string> VpnAdapters = new List<string>();
        /// <summary>
        /// The system proxy setting as text.
        /// </summary>
        internal string Proxy;
        /// <summary>
        /// Probes of MilelixLocalFilter.HttpsTargets.
        /// </summary>
        internal List<ReachProbe> Https = new List<ReachProbe>();
        /// <summary>
        /// Time the collection took, in milliseconds.
        /// </summary>
        internal long Ms;
    }
}
