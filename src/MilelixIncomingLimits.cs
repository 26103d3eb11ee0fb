using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>Finds the incoming-connection limits stored in the client's settings and resets them to their defaults.</summary>
    internal static class MilelixIncomingLimits
    {
        /// <summary>Every configuration file with its text, or the reason it could not be read.</summary>
        internal static List<Copy> ReadCopies(IEchoOps ops, byte[] key)
        {
            throw new NotImplementedException();
        }

        /// <summary>The copy whose values stand for all of them (the service file first), or null.</summary>
        internal static Copy Primary(IList<Copy> copies)
        {
            throw new NotImplementedException();
        }

        /// <summary>Reads the settings and lists the limits they set on incoming connections.</summary>
        internal static IncomingDetection Detect(IIncomingOps ops)
        {
            throw new NotImplementedException();
        }

        /// <summary>The confirmation asked before the given limits are reset.</summary>
        internal static MilelixDialogModel Question(IList<IncomingLimit> limits)
        {
            throw new NotImplementedException();
        }

        /// <summary>Resets the limits to their defaults after a backup and reads the files back to decide.</summary>
        internal static ExtraOutcome Reset(IIncomingOps ops)
        {
            throw new NotImplementedException();
        }

        /// <summary>One configuration file and what it holds.</summary>
        internal sealed class Copy
        {
            internal AppConfigLocation Location;
            internal string Text;
            internal string Error;
            internal bool Encrypted;
            internal bool Readable { get { throw new NotImplementedException(); } }
        }
    }
}
