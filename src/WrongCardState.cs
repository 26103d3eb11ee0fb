namespace PrilaVia
{
    // Result kind of the wrong-network-card check (MilelixWrongCard.Run).
    internal enum WrongCardState
    {
        NotFound,
        Unrelated,
        Fixed,
        /// <summary>
        /// The problem is present but the repair could not finish.
        /// </summary>
        Attention,
    }
}
