namespace PrilaVia
{
    /// <summary>One stored server option that holds an old address: the copy it was found in, the key, and the old and new values.</summary>
    internal sealed class OldServerEntry
    {
        internal string Copy;
        internal string Key;
        internal string Old;
        internal string New;
    }
}
