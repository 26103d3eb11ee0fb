using System;

namespace PrilaVia
{
    /// <summary>Finds a second, old copy of the client installed beside the current one and removes it.</summary>
    internal static class MilelixOldCopies
    {
        internal static ExtraOutcome Fix(IOldCopyOps ops)
        {
            throw new NotImplementedException();
        }
    }
}
