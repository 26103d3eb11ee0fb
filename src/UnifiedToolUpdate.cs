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

        /// <summary>This tool's version (the window title, header and ID-reset log carry it too).</summary>
        internal const string Current = "3.6.8";

        /// <summary>
        /// Finds the newest published release; replaceable so a test can hand one in without the
        /// network.
        /// </summary>
        internal static Func<ToolRelease> Lookup = delegate
        {
            return ToolUpdater.Find(new InstallerHttpTransport(8000).OpenWithoutRedirect);
        };

        /// <summary>How often a busy window is asked again before the question is shown.</summary>
        private const int BusyPollMs = 500;

        internal async Task RunAsync()
        {
            if (SkipReason != null) { Log("Tool update: skipped; " + SkipReason); return; }
            Log("Tool update: looking for the newest release at " + ToolUpdater.Link + "; current " + Current);
            ToolRelease release;
            try { release = await Task.Run(Lookup); }
            catch (Exception error)
            {
                // A failed lookup is only logged: the window works as it is.
                Log("Tool update: release lookup failed: " + error.GetBaseException().Message);
                return;
            }
            if (release == null) { Log("Tool update: no release published"); return; }
            Log("Tool update: published " + release.Version + " (" + release.Url + ")");
            if (ToolUpdater.Compare(release.Version, Current) <= 0)
            {
                Log("Tool update: " + release.Version + " is not newer than " + Current + "; nothing to do");
                return;
            }
            // The question waits for a free, visible window and is dropped once it is closed.
            bool waited = false;
            while (!Gone() && Busy())
            {
                if (!waited) { Log("Tool update: waiting for the window to be free"); waited = true; }
                await Task.Delay(BusyPollMs);
            }
            if (Gone()) { Log("Tool update: window closed before asking; gave up"); return; }
            if (!Ask(release)) { Log("Tool update: the user declined " + release.Version); return; }
            Log("Tool update: the user accepted " + release.Version + "; downloading");
            string path;
            SetBusy(true);
            try { path = await Task.Run(() => Download(release)); }
            catch (Exception error)
            {
                string reason = error.GetBaseException().Message;
                Log("Tool update: download failed: " + reason);
                SetBusy(false);
                if (!Gone()) Failed(reason);
                return;
            }
            // Released before the hand-over: the window refuses to close while it is busy.
            SetBusy(false);
            Log("Tool update: downloaded " + path + " (" + release.Length + " bytes); starting it and closing");
            try { StartAndClose(path); }
            catch (Exception error)
            {
                string reason = error.GetBaseException().Message;
                Log("Tool update: the new copy did not start: " + reason);
                if (!Gone()) Failed(reason);
            }
        }

        /// <summary>Appends one line to the tool-update log.</summary>
        internal static void AppendLog(string text)
        {
            // Next to the run reports, so one folder holds everything support may ask for.
            string folder = MilelixDataFiles.ReportsFolder;
            try { System.IO.Directory.CreateDirectory(folder); } catch (Exception) { return; }
            UnifiedRunLog.Append(System.IO.Path.Combine(folder, "ToolUpdate.txt"), text);
        }

        /// <summary>The question shown before updating from current to release.</summary>
        internal static MilelixDialogModel Question(ToolRelease release, string current)
        {
            var model = new MilelixDialogModel
            {
                Title = "نسخهٔ جدید عیب‌یاب",
                Tone = DialogTone.Info,
                Confirmation = true,
                PrimaryText = "دریافت و اجرای نسخهٔ جدید",
                CancelText = "بعداً",
                Summary = "نسخهٔ " + release.Version + " عیب‌یاب dalmeza منتشر شده است؛ نسخهٔ فعلی " + current + " است. نسخهٔ جدید دریافت و اجرا شود؟",
                Notice = "امضا و نسخهٔ فایل پیش از اجرا بررسی می‌شود؛ سپس نسخهٔ جدید باز و این پنجره بسته می‌شود. با «بعداً» همین نسخه کار می‌کند.",
                Details = release.Url
            };
            model.Facts.Add(new DialogFact("نسخهٔ فعلی", current, false));
            model.Facts.Add(new DialogFact("نسخهٔ جدید", release.Version, true));
            if (!string.IsNullOrWhiteSpace(release.FileName)) model.Facts.Add(new DialogFact("فایل", release.FileName, false));
            return model;
        }
    }
}
