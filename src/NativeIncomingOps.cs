/*
 * Implements IIncomingOps by forwarding every member except Log to one NativeEchoOps, built with
 * the "IncomingLimits" backup folder name; Log writes straight to the given action, so the
 * caller's log sees both its own lines and the echo operations' lines.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>The production operations for the incoming-limit reset: the installed application and its configuration.</summary>
    internal sealed class NativeIncomingOps : IIncomingOps
    {
        private readonly Action<string> log;
        // The same production operations the echo and old-server steps use, with their own backup folder name.
        private readonly NativeEchoOps echo;

        internal NativeIncomingOps(Action<string> log)
        {
            // A null log becomes a no-op, so Log and the forwarded operations can call it without
            // checking.
            this.log = log ?? (t => { });
            // Built after log is set, so echo receives the no-op substitute rather than a null
            // action.
            echo = new NativeEchoOps(this.log, "IncomingLimits");
        }

        public string AppVersion() { return echo.AppVersion(); }
        public string Executable() { return echo.Executable(); }
        public List<AppConfigLocation> Locations() { return echo.Locations(); }
        public byte[] Key() { return echo.Key(); }
        public byte[] Read(string path) { return echo.Read(path); }
        public void Write(string path, byte[] data) { echo.Write(path, data); }
        public string Backup(IList<AppConfigLocation> files) { return echo.Backup(files); }
        public CommandResult RunOption(string executable, string arguments) { return echo.RunOption(executable, arguments); }
        public CommandResult RunOptionAsSystem(string executable, string arguments) { return echo.RunOptionAsSystem(executable, arguments); }
        public bool Administrator { get { return echo.Administrator; } }
        public void Wait(int milliseconds) { echo.Wait(milliseconds); }
        public void Log(string text) { log(text); }
    }
}
