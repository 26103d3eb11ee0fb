namespace PrilaVia
{
    /// <summary>The steps MilelixServiceRepairFlow runs to repair the client's service.</summary>
    internal interface IMilelixServiceRepair
    {
        MilelixServiceState Read();
        /// <summary>Registers the service through the program file's own --install-service.</summary>
        void Install(string executable);
        /// <summary>Makes the service start with Windows.</summary>
        void SetAutomatic();
        /// <summary>Starts the service and waits until it runs.</summary>
        void Start();
        void Log(string text);
    }
}
