namespace PrilaVia
{
    /// <summary>The operations MilelixIncomingLimits needs: the configuration-file operations of IEchoOps.</summary>
    internal interface IIncomingOps : IEchoOps
    {
    }
}
