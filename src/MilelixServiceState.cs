namespace PrilaVia
{
    /// <summary>What NativeMilelixServiceRepair.Read found about the client's service, such as the program file it runs.</summary>
    internal sealed class MilelixServiceState
    {
        /// <summary>The installed client's program file (null when none was found).</summary>
        internal string Executable;
        /// <summary>The program file the registered service runs (null when there is no service).</summary>
        internal string ServiceProgram;
        internal bool Exists;
        internal bool Running;
        /// <summary>True when the service starts with Windows.</summary>
        internal bool Automatic;
        /// <summary>The service status as Windows reports it (for the log).</summary>
        internal string Status;
    }
}
