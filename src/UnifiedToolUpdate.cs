using System;
using System.Threading.Tasks;

namespace PrilaVia
{
    /// <summary>
    /// Self-update of this tool at window start: looks up the newest published release, asks
    /// the user, downloads it and starts the new copy. The window supplies every UI step through
    /// the delegate fields below.
    /// </summary>
    internal sealed class UnifiedToolUpdate
    {
        /// <summary>Why this start must not update (from SkipFor); null allows the update.</summary>
        internal string SkipReason;
        /// <summary>True while the window cannot show the question now (busy, hidden, unfocused).</summary>
        internal Func<bool> Busy;
        /// <summary>True once the window is closed or disposed.</summary>
        internal Func<bool> Gone;
        internal Func<ToolRelease, bool> Ask;
        /// <summary>Downloads the release and returns the local path of the new copy.</summary>
        internal Func<ToolRelease, string> Download;
        internal Action<bool> SetBusy;
        internal Action<string> Failed;
        internal Action<string> StartAndClose;
        internal Action<string> Log;

        /// <summary>
        /// Null when the update may run; otherwise the English reason it is skipped: the elevated
        /// helper or relaunch, an automatic action on the command line, or a session without a
        /// user to answer.
        /// </summary>
        internal static string SkipFor(string[] args, bool interactive)
        {
            args = args ?? new string[0];
            foreach (var arg in args)
            {
                if (arg == null) continue;
                if (arg == "--finish-service-elevated") return "elevated service helper (--finish-service-elevated)";
                if (arg.StartsWith("--data-user-sid=", StringComparison.Ordinal)) return "elevated relaunch (--data-user-sid)";
            }
            foreach (var action in new[] { "--run", "--switch-to-64", "--restore-dns", "--reset-incoming", "--reset-id" })
                if (Array.IndexOf(args, action) >= 0) return "automatic action on the command line (" + action + ")";
            if (!interactive) return "non-interactive session";
            return null;
        }

        internal async Task RunAsync()
        {
            if (SkipReason != null) { Log("Tool update: skipped; " + SkipReason); return; }
            await Task.Yield();
            throw new NotImplementedException();
        }

        /// <summary>Appends one line to the tool-update log.</summary>
        internal static void AppendLog(string text)
        {
            // Next to the run reports, so one folder holds everything support may ask for.
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Milelix", "Unified", "Reports");
            try { System.IO.Directory.CreateDirectory(folder); } catch (Exception) { return; }
            UnifiedRunLog.Append(System.IO.Path.Combine(folder, "ToolUpdate.txt"), text);
        }

        /// <summary>The question shown before updating from current to release.</summary>
        internal static MilelixDialogModel Question(ToolRelease release, string current)
        {
            throw new NotImplementedException();
        }
    }
}
