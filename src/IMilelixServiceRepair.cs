namespace PrilaVia
{
    /// <summary>The steps MilelixServiceRepairFlow runs to repair the client's service.</summary>
    internal interface IMilelixServiceRepair
    {
        MilelixServiceState Read();
    }
}
