using System;
using System.Collections.Generic;

namespace PrilaVia
{
    // A parsed tracert run to one target: the raw output and its hops.
    internal sealed class TraceResult
    {
        internal string Target;
        internal string Raw;
        internal List<TraceHop> Hops = new List<TraceHop>();

        /// <summary>
        /// The first hop that reported "destination unreachable", or null.
        /// </summary>
        internal TraceHop FirstUnreachable { get { throw new NotImplementedException(); } }

        /// <summary>
        /// The highest hop that answered, or null.
        /// </summary>
        internal TraceHop LastAnswered { get { throw new NotImplementedException(); } }

        /// <summary>
        /// True when the trace reached the target itself.
        /// </summary>
        internal bool Reached { get { throw new NotImplementedException(); } }

        /// <summary>
        /// True when Windows refused to send the trace packets.
        /// </summary>
        internal bool LocalFailure { get { throw new NotImplementedException(); } }
    }
}
