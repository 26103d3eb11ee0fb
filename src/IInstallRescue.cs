namespace PrilaVia
{
    /// The upgrade-first choice and the fallbacks UnifiedInstall tries after a failed install.
    internal interface IInstallRescue
    {
        UpgradeChoice ChooseUpgradeFirst(MilelixPackageInfo package);
        void CapturePrevious();
        bool PreviousAvailable { get; }
        string PreviousVersion { get; }
        bool OtherArchitectureValid { get; }
        bool OldStillInstalled();
        string ReadLog(string path);
        RescueAttempt TryOtherArchitecture();
        RescueAttempt TryPrevious();
    }
}
