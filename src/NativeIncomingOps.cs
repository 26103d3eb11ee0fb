using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>The production operations for the incoming-limit reset: the installed application and its configuration.</summary>
    internal sealed class NativeIncomingOps : IIncomingOps
    {
        private readonly Action<string> log;

        internal NativeIncomingOps(Action<string> log)
        {
            this.log = log;
        }

        public string AppVersion() { throw new NotImplementedException(); }
        public string Executable() { throw new NotImplementedException(); }
        public List<AppConfigLocation> Locations() { throw new NotImplementedException(); }
        public byte[] Key() { throw new NotImplementedException(); }
        public byte[] Read(string path) { throw new NotImplementedException(); }
        public void Write(string path, byte[] data) { throw new NotImplementedException(); }
        public string Backup(IList<AppConfigLocation> files) { throw new NotImplementedException(); }
        public CommandResult RunOption(string executable, string arguments) { throw new NotImplementedException(); }
        public CommandResult RunOptionAsSystem(string executable, string arguments) { throw new NotImplementedException(); }
        public bool Administrator { get { throw new NotImplementedException(); } }
        public void Wait(int milliseconds) { throw new NotImplementedException(); }
        public void Log(string text) { throw new NotImplementedException(); }
    }
}
