namespace PrilaVia
{
    /// What UnifiedEdition.Gather reads about Windows and the installed application, for Describe and Decide.
    internal sealed class EditionFacts
    {
        internal bool Windows64;
        internal bool Installed;
        internal string Version;
        internal string Executable;
        /// <summary>
        /// Null when there is no executable or its machine type could not be read.
        /// </summary>
        internal bool? Executable64;
        internal bool MultiUser;
        internal bool ServerOs;
    }
}
