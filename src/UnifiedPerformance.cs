using System;

namespace PrilaVia
{
    /// <summary>
    /// The "free RAM and set CPU priority" tool: trims working sets and raises the app's
    /// priority, returning one Persian line about what was done.
    /// </summary>
    internal static class UnifiedPerformance
    {
        internal static string Run()
        {
            throw new NotImplementedException();
        }
    }
}
