using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>Reads and writes the client's configuration files: their locations, the machine key, the (optionally encrypted) envelope and single options.</summary>
    internal static class MilelixAppConfig
    {
        /// <summary>Decodes a configuration file's bytes to its text; encrypted tells whether it was in the encrypted envelope.</summary>
        internal static string Decode(byte[] data, byte[] key, out bool encrypted)
        {
            throw new NotImplementedException();
        }

        /// <summary>Encodes text back into file bytes, encrypted or plain as the file was read.</summary>
        internal static byte[] Encode(string text, bool encrypted, byte[] key)
        {
            throw new NotImplementedException();
        }

        /// <summary>The value of one option in the config text, or null when it is absent.</summary>
        internal static string GetOption(string text, string key)
        {
            throw new NotImplementedException();
        }

        /// <summary>Returns the text with one option set; changed is false when the text stayed the same.</summary>
        internal static string SetOption(string text, string key, string value, out bool changed)
        {
            throw new NotImplementedException();
        }

        /// <summary>Every service and user configuration file of the client on this computer.</summary>
        internal static List<AppConfigLocation> SystemLocations()
        {
            throw new NotImplementedException();
        }

        /// <summary>The key the client encrypts its configuration with on this machine.</summary>
        internal static byte[] MachineKey()
        {
            throw new NotImplementedException();
        }
    }
}
