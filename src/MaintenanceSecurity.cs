using System;

namespace PrilaVia
{
    /// Guards for maintenance work that must run with administrator rights.
    internal static class MaintenanceSecurity
    {
        /// Throws when the process does not run as administrator.
        internal static void RequireAdministrator()
        {
            if (!UnifiedProgram.IsAdmin())
            {
                throw new UnauthorizedAccessException("این کار به دسترسی مدیر (Administrator) نیاز دارد؛ ابزار را با «Run as administrator» دوباره اجرا کنید.");
            }
        }
    }
}
