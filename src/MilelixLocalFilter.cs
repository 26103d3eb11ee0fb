using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace PrilaVia
{
    // Pure rules for the local filter check: HTTPS probe targets, third-party WFP providers, VPN / proxy names.
    internal static class MilelixLocalFilter
    {
        /// <summary>
        /// "host:port" targets probed over TCP to see whether HTTPS gets out.
        /// </summary>
        internal static IEnumerable<string> HttpsTargets
        {
            get
            {
                // The site and the relay-config API by name, then the API front doors by address.
                return new[] { MilelixDownloadPolicy.Host + ":443", new Uri(MilelixServers.ApiDefault).Host + ":443" }
                    .Concat(MilelixServers.ApiFronts).Distinct(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Names of the non-Microsoft WFP providers in a "netsh wfp show state" XML file.
        /// </summary>
        internal static List<string> ThirdPartyProviders(TextReader reader)
        {
            var names = new List<string>();
            using (var xml = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreComments = true }))
            {
                // Each provider is an <item> of <providers>; its <displayData><name> holds the name.
                while (xml.ReadToFollowing("providers"))
                {
                    using (var providers = xml.ReadSubtree())
                        while (providers.ReadToFollowing("item"))
                            using (var item = providers.ReadSubtree())
                                if (item.ReadToFollowing("displayData") && item.ReadToDescendant("name"))
                                {
                                    var name = item.ReadElementContentAsString().Trim();
                                    if (name.Length > 0 && !Regex.IsMatch(name, @"^(microsoft|windows)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                                        names.Add(name);
                                }
                }
            }
            return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// True when a service or process name (and display name) belongs to a VPN or proxy program.
        /// </summary>
        internal static bool VpnProxyName(string name, string displayName)
        {
            var text = ((name ?? "") + " " + (displayName ?? "")).Trim();
            // Windows' own remote-access and proxy-discovery services run on every PC.
            if (Regex.IsMatch(name ?? "", @"\A(sstpsvc|rasman|rasauto|remoteaccess|winhttpautoproxysvc|iphlpsvc|ikeext|policyagent)\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return false;
            return MilelixServerReach.VpnName(text) ||
                Regex.IsMatch(text, @"proxy|shadowsocks|\bss-local\b|trojan|privoxy|lantern|ultrasurf|freegate|\btor\b|goodbyedpi|v2rayn", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
