using System;
using System.Collections.Generic;
using System.IO;

namespace PrilaVia
{
    // Pure rules for the local filter check: HTTPS probe targets, third-party WFP providers, VPN / proxy names.
    internal static class MilelixLocalFilter
    {
        /// <summary>
        /// "host:port" targets probed over TCP to see whether HTTPS gets out.
        /// </summary>
        internal static IEnumerable<string> HttpsTargets { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Names of the non-Microsoft WFP providers in a "netsh wfp show state" XML file.
        /// </summary>
        internal static List<string> ThirdPartyProviders(TextReader reader)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True when a service or process name (and display name) belongs to a VPN or proxy program.
        /// </summary>
        internal static bool VpnProxyName(string name, string displayName)
        {
            throw new NotImplementedException();
        }
    }
}
