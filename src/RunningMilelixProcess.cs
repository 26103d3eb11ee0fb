namespace PrilaVia
{
    /// One running MilelixDesk process: its id, name and program file.
    internal sealed class RunningMilelixProcess
    {
        internal int Id;
        internal string Name;
        internal string Path;
    }
}
