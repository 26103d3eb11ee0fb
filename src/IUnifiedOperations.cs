namespace PrilaVia
{
    /// <summary>
    /// The steps of a unified run that UnifiedFlow drives; NativeUnifiedOperations is the
    /// Windows implementation, tests use fakes.
    /// </summary>
    internal interface IUnifiedOperations
    {
        /// <summary>One result row: stage, status and detail.</summary>
        void Report(string stage, string status, string detail);
        MaintenanceResult PrepareClock();
        MaintenanceResult ConfigureDns();
        InstalledState Installed();
        InstallChoice ConfirmInstall(bool installed);
        /// <summary>The version stamped by an install not yet confirmed, or null.</summary>
        string UnconfirmedInstall();
        /// <summary>Stamps version; null clears the stamp.</summary>
        void RememberUnconfirmedInstall(string version);
        UnifiedVersionResponse Check(string version);
        UnifiedVersionResponse Check64(string version);
        void WaitRetry();
        MaintenanceResult RepairTime();
        MilelixUpdateResult Install(string current, UnifiedVersionResponse response);
        MilelixUpdateResult Install64(string current, UnifiedVersionResponse response);
        EditionVerdict Edition();
        bool ServerOs();
        MaintenanceResult FixFirewall();
        MaintenanceResult CleanLeftovers();
        WrongCardOutcome FixWrongCard();
        MilelixFinishOutcome Finish();
        DiagnosticRun Scan();
    }
}
