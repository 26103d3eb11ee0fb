namespace PrilaVia
{
    /// Whether the installed application is the 32-bit build on 64-bit Windows, and whether to offer the 64-bit switch.
    internal sealed class EditionVerdict
    {
        internal bool Is32;
        internal bool Offer;
        internal string Message;
    }
}
