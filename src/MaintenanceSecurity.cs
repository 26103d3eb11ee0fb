using System;

namespace PrilaVia
{
    /// Guards for maintenance work that must run with administrator rights.
    internal static class MaintenanceSecurity
    {
        /// Throws when the process does not run as administrator.
        internal static void RequireAdministrator()
        {
            throw new NotImplementedException();
        }
    }
}
