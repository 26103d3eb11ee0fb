namespace PrilaVia
{
    /// <summary>The verdict of one extra repair step (echo option, old servers, old copies, ...).</summary>
    internal enum ExtraState
    {
        Ok,
        Healthy,
        Fixed,
        Attention,
        Info
    }
}
