namespace PrilaVia
{
    // What MilelixWrongCard.Run found and did.
    internal sealed class WrongCardOutcome
    {
        internal WrongCardState State;
        internal string Message;
        /// <summary>
        /// True when the app's settings were changed.
        /// </summary>
        internal bool Edited;
        /// <summary>
        /// Folder with the settings backup taken before the edit; null when none.
        /// </summary>
        internal string BackupFolder;
    }
}
