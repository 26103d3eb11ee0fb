using System;

namespace PrilaVia
{
    /// Remembers a build installed while no version could be confirmed, so an unattended pass does not replay it.
    internal static class UnifiedReinstallGuard
    {
        /// <summary>
        /// The stamped version, or null when none is stored.
        /// </summary>
        internal static string Read()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Stores the version; null clears the stamp.
        /// </summary>
        internal static void Write(string version)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Whether the offered version may be installed given the stamped one.
        /// </summary>
        internal static bool Allows(string stamped, string offered)
        {
            throw new NotImplementedException();
        }
    }
}
