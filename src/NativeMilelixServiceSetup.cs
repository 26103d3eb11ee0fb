using System;

namespace PrilaVia
{
    /// <summary>Finds and checks the installed client's program file for the service setup.</summary>
    internal sealed class NativeMilelixServiceSetup
    {
        private readonly Action<string> log;

        internal NativeMilelixServiceSetup(Action<string> log)
        {
            this.log = log;
        }

        /// <summary>The installed client's program file, or null when none is found.</summary>
        internal string FindExecutable(bool elevated)
        {
            throw new NotImplementedException();
        }

        /// <summary>True when the path is a program file of the client.</summary>
        internal static bool ProductFile(string path)
        {
            throw new NotImplementedException();
        }
    }
}
