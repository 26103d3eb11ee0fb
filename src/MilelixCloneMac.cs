using System;

namespace PrilaVia
{
    /// <summary>Detects a cloned computer by its network card address and removes a manually set card address.</summary>
    internal static class MilelixCloneMac
    {
        /// <summary>The client ID derived from a six-byte card address.</summary>
        internal static string IdFor(byte[] mac)
        {
            throw new NotImplementedException();
        }

        /// <summary>Reads the card the ID is derived from, any manual address on it and whether this is a virtual machine.</summary>
        internal static CloneMacState Assess(ICloneMacOps ops)
        {
            throw new NotImplementedException();
        }

        /// <summary>Removes the manual address after backing it up into folder, and reports the new address and ID.</summary>
        internal static CloneMacFix Fix(ICloneMacOps ops, CloneMacState state, string folder)
        {
            throw new NotImplementedException();
        }
    }
}
