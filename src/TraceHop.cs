namespace PrilaVia
{
    // One hop line of a tracert run.
    internal sealed class TraceHop
    {
        internal int Hop;
        /// <summary>
        /// The address on the line; null when the hop gave none.
        /// </summary>
        internal string Address;
        internal bool Answered;
        internal bool Unreachable;
        /// <summary>
        /// Windows refused to send (General failure / transmit error) rather than timing out.
        /// </summary>
        internal bool LocalFailure;
    }
}
