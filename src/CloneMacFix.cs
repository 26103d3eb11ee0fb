namespace PrilaVia
{
    /// <summary>The result of removing a card's manual address: success, error, the backup, and the new address and ID.</summary>
    internal sealed class CloneMacFix
    {
        internal bool Done;
        internal string Error;
        internal string Backup;
        internal string NewMac;
        internal string NewId;
    }
}
