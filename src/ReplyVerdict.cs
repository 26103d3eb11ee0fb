namespace PrilaVia
{
    // MilelixReplyProbe.Decide's result for the id-server reply test.
    internal enum ReplyVerdict
    {
        NotTested,
        Ok,
        TcpLost,
        TcpPartial,
        UdpFirstOnly,
        UdpLost,
    }
}
