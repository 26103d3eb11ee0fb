using System;

namespace PrilaVia
{
    // Advice for id-server replies that never reach this PC (reply test TcpLost, lost TOO_FREQUENT replies).
    internal static class MilelixReplyLoss
    {
        /// <summary>
        /// Steps shown when no TCP reply of the id servers arrives.
        /// </summary>
        internal static string Steps()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Solution for TOO_FREQUENT answers caused by lost replies.
        /// </summary>
        internal static string TooFrequentSolution()
        {
            throw new NotImplementedException();
        }
    }
}
