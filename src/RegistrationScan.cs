using System;
using System.Collections.Generic;

namespace PrilaVia
{
    // What RegistrationLog.Parse read from the app's logs about registering the id on the id servers.
    internal sealed class RegistrationScan
    {
        // Registration answers
        internal int Accepted;
        internal DateTime? LastAccepted;
        internal int Rejections;
        internal DateTime? FirstRejection;
        internal DateTime? LastRejection;
        /// <summary>
        /// Distinct rejection codes (UUID_MISMATCH, ID_EXISTS).
        /// </summary>
        internal HashSet<string> RejectionCodes = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Distinct servers that rejected the id.
        /// </summary>
        internal HashSet<string> RejectingServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal int ConflictLines;
        internal int TooFrequent;
        internal DateTime? LastTooFrequent;

        // Id and key
        internal string Id;
        internal DateTime? IdGenerated;
        internal DateTime? KeyGenerated;

        // [server-status] lines
        internal int StatusRegistered;
        internal int StatusNotRegistered;
        internal DateTime? LastStatusNotRegistered;
        internal DateTime? LastStatus;
        internal bool LastStatusRegistered;

        // TCP registration
        internal int HandshakeFailures;
        internal DateTime? LastHandshakeFailure;
        internal long HandshakeElapsedMs;
        internal int TcpReady;
        internal int TcpConnectedSince;
        internal int TcpRegisteredSince;
        /// <summary>
        /// Unanswered TCP registrations in the recent window.
        /// </summary>
        internal int TcpNotAnswered;
        internal HashSet<string> TcpNotAnsweredServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal DateTime? LastTcpNotAnswered;
        internal int TcpAnswers;

        // UDP
        /// <summary>
        /// Newest UDP reply time per server.
        /// </summary>
        internal Dictionary<string, DateTime> UdpReplies = new Dictionary<string, DateTime>();
        internal int UdpTimeoutsSince;
        internal int UdpTimeoutsRecent;

        internal int PeerAnswers;
        internal int OwnTooFrequent;
        internal int Failures;

        // Connection summaries
        internal List<double> ConnectSeconds = new List<double>();
        internal int ConnectFailed;

        // Software update API answer
        internal DateTime? UpdateCheckedAt;
        internal string UpdateCurrent;
        internal string UpdateLatest;

        // Local address change
        internal DateTime? AddressChangedAt;
        internal string AddressBefore;
        internal string AddressAfter;
        internal int FailuresBeforeChange;
        internal int FailuresAfterChange;

        /// <summary>
        /// Id masked for display (RegistrationLog.MaskId); null when no id was read.
        /// </summary>
        internal string MaskedId { get { throw new NotImplementedException(); } }

        /// <summary>
        /// The latest state in the log is a rejected id.
        /// </summary>
        internal bool Rejected { get { throw new NotImplementedException(); } }

        /// <summary>
        /// The latest state in the log is a registered id.
        /// </summary>
        internal bool RegisteredNow { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Time of the latest bad registration state.
        /// </summary>
        internal DateTime? LastBad { get { throw new NotImplementedException(); } }

        /// <summary>
        /// An explicit rejection (rejection answer or id-conflict line) was seen.
        /// </summary>
        internal bool Explicit { get { throw new NotImplementedException(); } }

        /// <summary>
        /// The id servers' replies are being lost on the way to this PC.
        /// </summary>
        internal bool RepliesLost { get { throw new NotImplementedException(); } }

        /// <summary>
        /// UDP registration timed out and TCP connected but no TCP registration answer came.
        /// </summary>
        internal bool UdpBlockedTcpSilent { get { throw new NotImplementedException(); } }

        /// <summary>
        /// The update API announced a latest version older than the installed one.
        /// </summary>
        internal bool UpdateServerOlder { get { throw new NotImplementedException(); } }

        /// <summary>
        /// A log time as text for the findings.
        /// </summary>
        internal static string Stamp(DateTime? time)
        {
            throw new NotImplementedException();
        }
    }
}
