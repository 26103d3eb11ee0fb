using System;

namespace PrilaVia
{
    /// <summary>The production service-repair steps, recording what they do in a MaintenanceResult.</summary>
    internal sealed class NativeMilelixServiceRepair : IMilelixServiceRepair
    {
        private readonly MaintenanceResult result;

        internal NativeMilelixServiceRepair(MaintenanceResult result)
        {
            this.result = result;
        }

        public MilelixServiceState Read()
        {
            throw new NotImplementedException();
        }
    }
}
