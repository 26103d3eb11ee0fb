using System.Globalization;

namespace PrilaVia
{
    // Record of the TCP and UDP reply test against one id server (NativeReplyProbe).
    internal sealed class ReplyExchange
    {
        internal ReachEndpoint Endpoint;
        internal string Ip;

        internal bool TcpConnected;
        /// <summary>
        /// Winsock error of the TCP connect (10060 on timeout, -1 for other failures); 0 when none.
        /// </summary>
        internal int TcpError;
        internal long TcpMs;
        /// <summary>
        /// A Key_Exchange frame (field 25) arrived.
        /// </summary>
        internal bool KeyOffer;
        /// <summary>
        /// The NAT-test response (field 21) arrived.
        /// </summary>
        internal bool TestNatAnswered;

        internal int UdpSent;
        internal int UdpAnswered;
        internal int UdpError;
        internal long UdpMs;

        /// <summary>
        /// True when the server answered over TCP.
        /// </summary>
        // Either server message proves that the server's TCP replies reach this PC.
        internal bool TcpAnswered { get { return KeyOffer || TestNatAnswered; } }

        /// <summary>
        /// One log line describing the exchange.
        /// </summary>
        internal string Detail
        {
            get
            {
                var i = CultureInfo.InvariantCulture;
                return (Endpoint == null ? "?" : Endpoint.Text) + " ip=" + (Ip ?? "-") +
                    " tcp=" + (TcpConnected ? "connected" : "error " + TcpError.ToString(i)) + " tcp_ms=" + TcpMs.ToString(i) +
                    " key_offer=" + (KeyOffer ? "yes" : "no") + " test_nat=" + (TestNatAnswered ? "answered" : "no") +
                    " udp=" + UdpAnswered.ToString(i) + "/" + UdpSent.ToString(i) + (UdpError != 0 ? " udp_error=" + UdpError.ToString(i) : "") +
                    " udp_ms=" + UdpMs.ToString(i);
            }
        }
    }
}
