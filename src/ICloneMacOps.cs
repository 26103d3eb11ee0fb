using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>The operations MilelixCloneMac runs through to read network cards and remove a manual card address.</summary>
    internal interface ICloneMacOps
    {
        /// <summary>The active physical cards, the one the client's ID comes from first.</summary>
        List<MacCard> Cards();
        /// <summary>The card's registry class key (below HKLM), or null when none matches it.</summary>
        string ClassKey(MacCard card);
        /// <summary>The manual address (NetworkAddress) under the class key, or null.</summary>
        string Override(string classKey);
        /// <summary>The computer's manufacturer and model.</summary>
        string Model();
        /// <summary>Exports the class key into a .reg file; throws when it fails.</summary>
        void Export(string classKey, string file);
        void RemoveOverride(string classKey);
        /// <summary>Turns the card off and on again; throws when it fails.</summary>
        void Restart(MacCard card);
        void Wait(int milliseconds);
        void Log(string text);
    }
}
