using System;

namespace PrilaVia
{
    /// Decides whether a 32-bit installation on 64-bit Windows should be offered the 64-bit build.
    internal static class UnifiedEdition
    {
        /// <summary>
        /// When true the diagnostic scan also reports the edition row.
        /// </summary>
        internal static bool ReportInScan;

        internal static EditionFacts Gather()
        {
            throw new NotImplementedException();
        }

        internal static string Describe(EditionFacts facts)
        {
            throw new NotImplementedException();
        }

        internal static EditionVerdict Decide(EditionFacts facts)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gather then Decide.
        /// </summary>
        internal static EditionVerdict Current()
        {
            throw new NotImplementedException();
        }
    }
}
