namespace PrilaVia
{
    /// <summary>The operations MilelixCloneMac runs through to read network cards and remove a manual card address.</summary>
    internal interface ICloneMacOps
    {
    }
}
