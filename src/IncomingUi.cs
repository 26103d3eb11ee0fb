namespace PrilaVia
{
    /// <summary>Which client interface the incoming-limit advice is written for.</summary>
    internal enum IncomingUi
    {
        Unknown,
        Flutter64,
        Sciter32
    }
}
