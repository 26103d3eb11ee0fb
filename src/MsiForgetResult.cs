using System.Collections.Generic;

namespace PrilaVia
{
    /// The outcome of forgetting one MSI registration: done, the keys removed, and any error.
    internal sealed class MsiForgetResult
    {
        internal bool Done;
        internal string Error;
        internal readonly List<string> Removed = new List<string>();
    }
}
