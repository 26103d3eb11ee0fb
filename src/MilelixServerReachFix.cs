using System;

namespace PrilaVia
{
    // The unified run's server reach step: probes the servers, finds where a block is and repairs what is on this PC.
    internal static class MilelixServerReachFix
    {
        /// <summary>
        /// backupFolder creates a private folder for backups taken before a repair.
        /// </summary>
        internal static ExtraOutcome Run(Action<string> log, Func<string> backupFolder)
        {
            throw new NotImplementedException();
        }
    }
}
