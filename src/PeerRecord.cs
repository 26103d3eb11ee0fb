/*
 * Data holders with no behaviour: PeerRecord accumulates counters and timestamps for one peer id,
 * and PeerFinding carries a verdict and its text for a peer.
 */
using System;
using Microsoft.Win32;

namespace PrilaVia
{
    internal sealed class PeerRecord
    {
        internal string Id;
        internal int Attempts, Failures, OldHost, RelayFail;
        internal DateTime? LastFailure, LastOk, LastOldHost, Last;
        internal string LastResult;
        internal string Version;
        internal bool LanOld;
    }

    internal sealed class PeerFinding
    {
        internal string Id;
        internal bool Old, Warning;
        internal string Text;
    }
}
