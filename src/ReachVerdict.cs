namespace PrilaVia
{
    // MilelixServerReach.Decide's answer: where the block is, the Persian explanation and the steps to take.
    internal sealed class ReachVerdict
    {
        internal BlockPlace Place;
        internal string Where;
        internal string Steps;
    }
}
