using System;

namespace PrilaVia
{
    /// <summary>The last step of a repair: makes sure the client's service is set up and running and starts the client.</summary>
    internal static class MilelixFinishStep
    {
        /// <summary>Runs the finish step through the given operations.</summary>
        internal static MilelixFinishOutcome Run(IMilelixFinishOperations ops, bool elevated)
        {
            throw new NotImplementedException();
        }

        /// <summary>Entry point of the elevated helper started with --finish-service-elevated; returns the process exit code.</summary>
        internal static int RunElevatedHelper(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
