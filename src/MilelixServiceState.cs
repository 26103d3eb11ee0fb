namespace PrilaVia
{
    /// <summary>What NativeMilelixServiceRepair.Read found about the client's service, such as the program file it runs.</summary>
    internal sealed class MilelixServiceState
    {
        internal string Executable;
    }
}
