using System;

namespace PrilaVia
{
    /// Keeps a verified config backup as pending between runs, so a failed update leaves it for the next one.
    internal static class MilelixConfigHandoff
    {
        /// The file that records the pending backup.
        internal static string PendingPath
        {
            get { throw new NotImplementedException(); }
        }

        /// The pending backup for root saved by the user with this SID, or null when there is none.
        internal static MilelixConfigBackup Load(MilelixDataRoot root, string path, string sid)
        {
            throw new NotImplementedException();
        }

        internal static void Save(MilelixConfigBackup backup, string path, string sid)
        {
            throw new NotImplementedException();
        }

        /// Marks the pending backup as used once it has been restored.
        internal static void Consume(MilelixConfigBackup backup, string path, string sid)
        {
            throw new NotImplementedException();
        }
    }
}
