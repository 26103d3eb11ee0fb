using System.Collections.Generic;
using System.Linq;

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
        internal TraceHop FirstUnreachable { get { return Hops.Where(h => h.Unreachable).OrderBy(h => h.Hop).FirstOrDefault(); } }

        /// <summary>
        /// The highest hop that answered, or null.
        /// </summary>
        internal TraceHop LastAnswered { get { return Hops.Where(h => h.Answered).OrderByDescending(h => h.Hop).FirstOrDefault(); } }

        /// <summary>
        /// True when the trace reached the target itself.
        /// </summary>
        internal bool Reached { get { return Hops.Any(h => h.Answered && h.Address == Target); } }

        /// <summary>
        /// True when Windows refused to send the trace packets.
        /// </summary>
        internal bool LocalFailure { get { return Hops.Any(h => h.LocalFailure); } }
    }
}
