namespace PrilaVia
{
    // Machine access used by MilelixWrongCard.Run; NativeWrongCardOps is the Windows implementation.
    internal interface IWrongCardOps
    {
    }
}
