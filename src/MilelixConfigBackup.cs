using System;

namespace PrilaVia
{
    /// A backup of the MilelixDesk config files of one data folder, and its restore.
    internal sealed class MilelixConfigBackup
    {
        readonly MilelixDataRoot root;

        /// Called with a line for each file left out of the backup.
        internal Action<string> Skip;
        /// How many files were left out by Capture.
        internal int Skipped;
        /// What was backed up and where; set by Capture.
        internal MilelixConfigReceipt Receipt;

        internal MilelixConfigBackup(MilelixDataRoot root)
        {
            this.root = root;
        }

        /// Copies the config files into folder and fills Receipt.
        internal void Capture(string folder)
        {
            throw new NotImplementedException();
        }

        /// Throws unless every file in Receipt is still intact in the backup.
        internal void Verify()
        {
            throw new NotImplementedException();
        }

        /// Puts the backed-up files back; folder holds the copy of the files it replaces.
        internal void Restore(string folder, Action<string> log)
        {
            throw new NotImplementedException();
        }
    }
}
