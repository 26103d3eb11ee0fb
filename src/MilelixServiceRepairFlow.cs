using System;

namespace PrilaVia
{
    /// <summary>Repairs the client's service step by step; changed is called when something was changed.</summary>
    internal static class MilelixServiceRepairFlow
    {
        internal static void Run(IMilelixServiceRepair steps, bool elevated, Action changed)
        {
            throw new NotImplementedException();
        }
    }
}
