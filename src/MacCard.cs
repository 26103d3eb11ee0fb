namespace PrilaVia
{
    /// <summary>One network card: its adapter id, name, description and hardware (MAC) address.</summary>
    internal sealed class MacCard
    {
        /// <summary>The adapter's instance id ({GUID} on Windows), matched with NetCfgInstanceId in its class key.</summary>
        internal string Id;
        internal string Name;
        internal string Description;
        internal byte[] Mac;
        internal string MacText;
    }
}
