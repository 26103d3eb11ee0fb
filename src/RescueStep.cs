namespace PrilaVia
{
    /// A fallback tried after a failed install: the 32-bit package or the previous version.
    internal enum RescueStep
    {
        OtherArchitecture,
        Previous
    }
}
