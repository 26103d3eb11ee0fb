namespace PrilaVia
{
    /// <summary>The operations MilelixOldCopies runs through to find and remove a second, old copy of the client.</summary>
    internal interface IOldCopyOps
    {
    }
}
