namespace PrilaVia
{
    /// <summary>The operations the finish step (service repair and starting the client) runs through.</summary>
    internal interface IMilelixFinishOperations
    {
        /// <summary>The service-repair steps, recording what they do in record.</summary>
        IMilelixServiceRepair Service(MaintenanceResult record);
        /// <summary>Runs the service repair in an elevated copy of this tool (--finish-service-elevated); its lines go to record.</summary>
        int RunElevatedHelper(MaintenanceResult record);
        /// <summary>True when the client already runs in this user's session.</summary>
        bool ClientRunning(string executable);
        void StartClient(string executable);
    }
}
