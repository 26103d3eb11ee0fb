namespace PrilaVia
{
    /// <summary>
    /// Optional repair step of a run: stored addresses of old servers.
    /// </summary>
    internal interface IUnifiedOldServers
    {
        ExtraOutcome FixOldServers();
    }
}
