using System;
using System.Collections.Generic;
using System.Globalization;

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
        internal string MaskedId { get { return RegistrationLog.MaskId(Id); } }

        /// <summary>
        /// The latest state in the log is a rejected id.
        /// </summary>
        internal bool Rejected
        {
            // A rejection (answer or conflict line) later than the last acceptance.
            get { return LastRejection.HasValue && (!LastAccepted.HasValue || LastRejection.Value > LastAccepted.Value); }
        }

        /// <summary>
        /// The latest state in the log is a registered id.
        /// </summary>
        internal bool RegisteredNow
        {
            // An acceptance at or after every bad state; equal stamps count as registered.
            get { return LastAccepted.HasValue && (!LastBad.HasValue || LastAccepted.Value >= LastBad.Value); }
        }

        /// <summary>
        /// Time of the latest bad registration state.
        /// </summary>
        internal DateTime? LastBad
        {
            // The later of the last rejection and the last "registered=false" status.
            get
            {
                if (!LastRejection.HasValue) return LastStatusNotRegistered;
                if (!LastStatusNotRegistered.HasValue) return LastRejection;
                return LastRejection.Value > LastStatusNotRegistered.Value ? LastRejection : LastStatusNotRegistered;
            }
        }

        /// <summary>
        /// An explicit rejection (rejection answer or id-conflict line) was seen.
        /// </summary>
        internal bool Explicit { get { return Rejections > 0 || ConflictLines > 0; } }

        /// <summary>
        /// The id servers' replies are being lost on the way to this PC.
        /// </summary>
        internal bool RepliesLost
        {
            // Recent TCP registrations went unanswered and, since the trouble began, no TCP or
            // peer registration answer came back.
            get { return TcpNotAnswered > 0 && TcpAnswers == 0 && PeerAnswers == 0; }
        }

        /// <summary>
        /// UDP registration timed out and TCP connected but no TCP registration answer came.
        /// </summary>
        internal bool UdpBlockedTcpSilent
        {
            // Counted since the last acceptance.
            get { return UdpTimeoutsSince > 0 && TcpConnectedSince > 0 && TcpRegisteredSince == 0; }
        }

        /// <summary>
        /// The update API announced a latest version older than the installed one.
        /// </summary>
        internal bool UpdateServerOlder
        {
            get
            {
                Version current = RegistrationLog.ParseVersion(UpdateCurrent), latest = RegistrationLog.ParseVersion(UpdateLatest);
                return current != null && latest != null && latest < current;
            }
        }

        /// <summary>
        /// A log time as text for the findings.
        /// </summary>
        internal static string Stamp(DateTime? time)
        {
            return time.HasValue ? time.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "زمان نامشخص";
        }
    }
}
