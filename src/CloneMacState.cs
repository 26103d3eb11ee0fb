namespace PrilaVia
{
    /// <summary>What MilelixCloneMac.Assess found: the card the client's ID is derived from, that ID, a manual address override and a VM model.</summary>
    internal sealed class CloneMacState
    {
        internal bool Applies;
        internal MacCard Card;
        internal string Id;
        internal string Override;
        internal string VmModel;
    }
}
