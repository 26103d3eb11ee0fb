namespace PrilaVia
{
    /// <summary>The result of one extra repair step: its verdict and the Persian message shown for it.</summary>
    internal sealed class ExtraOutcome
    {
        internal ExtraState State;
        internal string Message;
    }
}
