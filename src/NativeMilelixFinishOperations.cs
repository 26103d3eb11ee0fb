namespace PrilaVia
{
    /// <summary>The production operations of the finish step on this computer.</summary>
    internal sealed class NativeMilelixFinishOperations : IMilelixFinishOperations
    {
        private readonly bool elevated;

        internal NativeMilelixFinishOperations(bool elevated)
        {
            this.elevated = elevated;
        }
    }
}
