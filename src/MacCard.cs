namespace PrilaVia
{
    /// <summary>One network card: its name, description and hardware (MAC) address.</summary>
    internal sealed class MacCard
    {
        internal string Name;
        internal string Description;
        internal byte[] Mac;
        internal string MacText;
    }
}
