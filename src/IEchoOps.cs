using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>The operations the configuration-file repairs need: the installed application, its config files and elevated runs.</summary>
    internal interface IEchoOps
    {
        string AppVersion();
        string Executable();
        List<AppConfigLocation> Locations();
        byte[] Key();
        byte[] Read(string path);
        void Write(string path, byte[] data);
        string Backup(IList<AppConfigLocation> files);
        CommandResult RunOption(string executable, string arguments);
        CommandResult RunOptionAsSystem(string executable, string arguments);
        bool Administrator { get; }
        void Wait(int milliseconds);
        void Log(string text);
    }
}
