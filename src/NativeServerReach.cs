using System;
using System.Collections.Generic;

namespace PrilaVia
{
    // Windows-side probes for the server reach check: TCP connects, system commands, security products,
    // VPN adapters and the proxy setting.
    internal static class NativeServerReach
    {
        /// <summary>
        /// Full path of a program in the Windows System32 folder.
        /// </summary>
        internal static string System32(string file)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// One TCP connect to the endpoint within timeoutMs.
        /// </summary>
        internal static ReachProbe Tcp(ReachEndpoint endpoint, int timeoutMs)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Probes every endpoint (in parallel); one probe per endpoint address.
        /// </summary>
        internal static List<ReachProbe> ProbeAll(IList<ReachEndpoint> endpoints)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs a command and keeps the output read so far when it times out.
        /// </summary>
        internal static CommandResult RunPartial(string file, string arguments, int timeoutMs)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Names of the installed antivirus / firewall products.
        /// </summary>
        internal static List<string> SecurityProducts(Action<string> log)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Names of the VPN / virtual adapters that are up. host is an address whose route is
        /// checked (null for none); hostValid and hostError tell whether it could be used.
        /// </summary>
        internal static List<string> VpnAdapters(string host, out bool hostValid, out string hostError)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The system proxy setting as text.
        /// </summary>
        internal static string ProxyText()
        {
            throw new NotImplementedException();
        }
    }
}
