using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>
    /// Result of one maintenance step (clock, DNS, firewall, leftovers, service): whether it
    /// succeeded and changed something, its message, and the log lines it recorded.
    /// </summary>
    internal sealed class MaintenanceResult
    {
        internal bool Success;
        internal bool Changed;
        internal string Message;
        internal List<string> Lines = new List<string>();
        /// <summary>The step's private folder, once CreateFolder made it.</summary>
        internal string Folder;

        /// <summary>Makes a private folder named for the step and returns its path.</summary>
        internal string CreateFolder(string name)
        {
            Folder = MilelixDataFiles.NewPrivateFolder(name);
            Log("Step folder: " + Folder);
            return Folder;
        }

        /// <summary>Records one log line.</summary>
        internal void Log(string text)
        {
            Lines.Add(text);
        }
    }
}
