namespace PrilaVia
{
    /// <summary>
    /// Optional repair steps of a run: a second installed copy, server reachability, call echo.
    /// </summary>
    internal interface IUnifiedExtras
    {
        ExtraOutcome FixOldCopies();
        ExtraOutcome FixServerReach();
        ExtraOutcome FixEcho();
    }
}
