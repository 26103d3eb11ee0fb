namespace PrilaVia
{
    /// One MilelixDesk data folder, named by a key such as "Roaming-0".
    internal sealed class MilelixDataRoot
    {
        internal string Key;
        internal string Path;
    }
}
