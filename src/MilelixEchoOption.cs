using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    /// <summary>
    /// The user's choice to soften call echo, a separate policy from every repair.
    /// </summary>
    /// <remarks>
    /// The option is stored in the client's configuration files: N turns it off, Y turns it
    /// on, and an absent value means on. It is written through the installed program's
    /// <c>--option</c>, run elevated and, when that run reports that privileges are required,
    /// once more as SYSTEM. The program's exit and output alone prove nothing: success is
    /// decided only by the configuration files read back afterwards.
    /// </remarks>
    internal static class MilelixEchoOption
    {
        /// <summary>The installation stage the result belongs under.</summary>
        internal const string Stage = "کاهش پژواک صدا";
        /// <summary>The option key, exactly as the client reads it.</summary>
        internal const string Option = "voice-call-echo-suppression";
        /// <summary>The exact accepted sentence.</summary>
        internal const string FixedMessage = "کاهش پژواک صدا خاموش شد؛ کیفیت صدای تماس بهتر می‌شود.";
        /// <summary>The first client version this option applies to; older installations are left alone.</summary>
        internal static readonly Version MinimumApp = new Version(10, 9, 9, 204);

        /// <summary>The exact arguments the client expects: the option key, then N.</summary>
        internal static string WriteArguments
        {
            get { return "--option " + Option + " N"; }
        }

        /// <summary>True when the value means the audio input processing is off.</summary>
        internal static bool Off(string value)
        {
            // Trimmed and case-insensitive, so " n" counts as off. Null or an absent value is
            // neither off nor on, and callers treat it as on.
            return string.Equals((value ?? "").Trim(), "N", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when the value means the audio input processing is on.</summary>
        internal static bool On(string value)
        {
            return string.Equals((value ?? "").Trim(), "Y", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the runtime did not accept the write: no result, a timeout, a non-zero
        /// exit, or one of the refusal sentences in its output. A run that printed nothing and
        /// exited 0 is not a refusal.
        /// </summary>
        internal static bool Refused(CommandResult result)
        {
            // No result at all counts as a refusal, the same as a timeout.
            if (result == null || result.TimedOut)
            {
                return true;
            }
            // Lowercased so the phrases below match in any case; they must stay lowercase.
            string output = (result.Output ?? "").ToLowerInvariant();
            return result.ExitCode != 0
                || output.Contains("privileges required")
                || output.Contains("did not receive")
                || output.Contains("settings are disabled");
        }

        /// <summary>
        /// True when the run printed that privileges are required: the answer is the SYSTEM
        /// task, not a second ordinary retry.
        /// </summary>
        internal static bool NeedsSystem(CommandResult result)
        {
            // Null-safe, so a missing result never leads to the SYSTEM run.
            return result != null && (result.Output ?? "").IndexOf(
                "privileges required", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Every configuration file, its value, with the reason for any we cannot read.</summary>
        internal static List<Copy> ReadCopies(IEchoOps ops, byte[] key)
        {
            List<Copy> copies = new List<Copy>();
            // A null list of locations gives no copies rather than an error.
            foreach (AppConfigLocation location in ops.Locations() ?? new List<AppConfigLocation>())
            {
                Copy copy = new Copy { Location = location };
                try
                {
                    // Without a key, every file is recorded as unreadable with this reason instead
                    // of being skipped, so each one still appears in the log.
                    if (key == null)
                    {
                        throw new System.IO.IOException("کلید رمز تنظیمات خوانده نشد.");
                    }
                    bool encrypted;
                    copy.Text = MilelixAppConfig.Decode(ops.Read(location.Path), key, out encrypted);
                    copy.Encrypted = encrypted;
                    copy.Value = MilelixAppConfig.GetOption(copy.Text, Option);
                }
                catch (Exception error)
                {
                    // Any failure sets Error, which makes the copy unreadable; later decisions
                    // ignore unreadable copies.
                    copy.Error = error.GetBaseException().Message;
                }
                ops.Log("Echo config " + location.Path + " (" + (location.Service ? "service" : "user") + "): "
                    + (copy.Readable ? Option + "=" + (copy.Value ?? "<absent = on>") : "unreadable: " + copy.Error));
                copies.Add(copy);
            }
            return copies;
        }

        /// <summary>True when the installed application is one this option applies to.</summary>
        internal static bool Applies(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return false;
            }
            try
            {
                // A version that cannot be normalised or parsed counts as one the option does not
                // apply to.
                return UnifiedUpdate.ParseVersion(UnifiedUpdate.NormalizeVersion(version)) >= MinimumApp;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// What the configuration files say about the option.
        /// </summary>
        /// <returns>An explanation, or null when the option does not apply.</returns>
        internal static string Detect(IEchoOps ops, out DiagnosticLevel level)
        {
            level = DiagnosticLevel.Info;
            string version = ops.AppVersion();
            if (!Applies(version))
            {
                return null;
            }
            byte[] key = null;
            try
            {
                key = ops.Key();
            }
            catch (Exception error)
            {
                ops.Log("Echo key: " + error.Message);
            }
            // Unreadable files play no part in the verdict.
            List<Copy> copies = ReadCopies(ops, key).Where(c => c.Readable).ToList();
            // A Y in any readable file, user or service, is the user's choice and wins over
            // everything else.
            if (copies.Any(c => On(c.Value)))
            {
                return "کاهش پژواک صدا به انتخاب کاربر روشن است و تغییر داده نمی‌شود (با بلندگو بهتر است روشن بماند؛ با هدفون خاموشش کنید).";
            }
            List<Copy> service = copies.Where(c => c.Location.Service).ToList();
            // Ok needs at least one readable service file, and N in every readable file, user ones
            // included; an absent value counts as on.
            if (service.Count > 0)
            {
                if (copies.All(c => Off(c.Value)))
                {
                    level = DiagnosticLevel.Ok;
                    return "کاهش پژواک صدا خاموش است؛ صدای تماس کامل و پیوسته فرستاده می‌شود.";
                }
            }
            return "کاهش پژواک صدا روشن است (پیش‌فرض برنامه)؛ صدای تماس وقتی هم‌زمان حرف می‌زنید بریده‌بریده می‌رسد. ابزار یکپارچه آن را خاموش می‌کند.";
        }

        /// <summary>
        /// Returns the result to store: a choice the user made to keep it on is left alone,
        /// files already off are accepted, and only an unset choice is changed.
        /// </summary>
        internal static ExtraOutcome Fix(IEchoOps ops)
        {
            ExtraOutcome outcome = new ExtraOutcome();
            string version = ops.AppVersion();
            if (!Applies(version))
            {
                outcome.State = ExtraState.Info;
                outcome.Message = string.IsNullOrEmpty(version)
                    ? "نسخهٔ درسان‌دسک خوانده نشد؛ گزینهٔ کاهش پژواک بررسی نشد."
                    : "نسخهٔ نصب‌شده (" + version + ") گزینهٔ کاهش پژواک صدا را ندارد.";
                return outcome;
            }
            byte[] key = null;
            try
            {
                key = ops.Key();
            }
            catch (Exception error)
            {
                ops.Log("Echo key: " + error.Message);
            }
            List<Copy> copies = ReadCopies(ops, key);
            List<Copy> readable = copies.Where(c => c.Readable).ToList();
            // Checked before anything runs, so a file the user set to Y is never rewritten.
            if (readable.Any(c => On(c.Value)))
            {
                outcome.State = ExtraState.Info;
                outcome.Message = "کاهش پژواک صدا به انتخاب کاربر روشن است و تغییر داده نشد.";
                return outcome;
            }
            // The same test as Detect: at least one readable service file, and N in every readable
            // file.
            if (readable.Any(c => c.Location.Service) && readable.All(c => Off(c.Value)))
            {
                outcome.State = ExtraState.Healthy;
                outcome.Message = "کاهش پژواک صدا از قبل خاموش است.";
                return outcome;
            }
            // Without elevation, nothing is run or written.
            if (!ops.Administrator)
            {
                outcome.State = ExtraState.Attention;
                outcome.Message = "کاهش پژواک صدا روشن است؛ برای خاموش کردن خودکار ابزار را با دسترسی مدیر اجرا کنید یا در تماس، دکمهٔ «کیفیت صدا» ← «کاهش پژواک صدا در تماس» را خاموش کنید.";
                return outcome;
            }
            // An empty path skips the run. The read-back and the direct write below still happen.
            string executable = ops.Executable();
            List<string> failures = new List<string>();
            // First through the elevated process, and once more as SYSTEM only when the run
            // printed that privileges are required.
            if (!string.IsNullOrEmpty(executable))
            {
                CommandResult result = ops.RunOption(executable, WriteArguments);
                ops.Log("Echo --option (elevated): exit=" + (result == null ? "-" : result.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    + "; output=" + (result == null ? "" : (result.Output ?? "").Trim()));
                // result is replaced, so Refused judges only the SYSTEM run.
                if (NeedsSystem(result))
                {
                    result = ops.RunOptionAsSystem(executable, WriteArguments);
                    ops.Log("Echo --option (SYSTEM): exit=" + (result == null ? "-" : result.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        + "; output=" + (result == null ? "" : (result.Output ?? "").Trim()));
                }
                // A refusal is only recorded; the read-back still decides the outcome.
                if (Refused(result))
                {
                    failures.Add("فرمان --option پذیرفته نشد");
                }
            }
            // The write may finish some time after the run, so the files are read back a few
            // times, a second apart, and only they decide.
            List<Copy> after = null;
            // Six reads, with a one-second wait after each miss including the last, so about six
            // seconds at most. Only service files end the wait, so user files may still lack the
            // value.
            for (int i = 0; i < 6; i++)
            {
                after = ReadCopies(ops, key);
                if (after.Where(c => c.Location.Service && c.Readable).Any()
                    && after.Where(c => c.Location.Service && c.Readable).All(c => Off(c.Value)))
                {
                    break;
                }
                ops.Wait(1000);
            }
            // Files with no value, or a value that is neither N nor Y, are patched directly. Files
            // reading Y are left as they are.
            List<Copy> stubborn = after.Where(c => c.Readable && !Off(c.Value) && !On(c.Value)).ToList();
            string backup = null;
            if (stubborn.Count > 0)
            {
                try
                {
                    backup = ops.Backup(stubborn.Select(c => c.Location).ToList());
                }
                catch (Exception error)
                {
                    failures.Add("پشتیبان تنظیمات ساخته نشد: " + error.GetBaseException().Message);
                    // Without a backup there is no direct write: clearing the list skips the loop,
                    // but the files are still read back.
                    stubborn.Clear();
                }
                foreach (Copy copy in stubborn)
                {
                    try
                    {
                        bool changed;
                        // changed is false when SetOption left the text as it was, so there is
                        // nothing to write.
                        string updated = MilelixAppConfig.SetOption(copy.Text, Option, "N", out changed);
                        if (!changed)
                        {
                            continue;
                        }
                        // key is not null here, because with a null key every copy is unreadable
                        // and none reaches this loop. The file is encoded back in the form it was
                        // read in.
                        byte[] bytes = MilelixAppConfig.Encode(updated, copy.Encrypted, key);
                        bool encryptedAgain;
                        // The bytes about to be written are decoded again and must read N before
                        // the file is touched.
                        if (!Off(MilelixAppConfig.GetOption(MilelixAppConfig.Decode(bytes, key, out encryptedAgain), Option)))
                        {
                            throw new System.IO.InvalidDataException("بررسی فایل پیش از نوشتن ناموفق بود.");
                        }
                        ops.Write(copy.Location.Path, bytes);
                        ops.Log("Echo: wrote N into " + copy.Location.Path);
                    }
                    catch (Exception error)
                    {
                        failures.Add(copy.Location.Label + ": " + error.GetBaseException().Message);
                    }
                }
                // Read again so the verdict rests on what is on disk, not on what was written.
                after = ReadCopies(ops, key);
            }
            List<Copy> readAfter = after.Where(c => c.Readable).ToList();
            // Fixed needs at least one readable service file, all of them off, and an explicit N
            // or Y in every readable file. Unreadable files are ignored.
            bool serviceOff = readAfter.Any(c => c.Location.Service)
                && readAfter.Where(c => c.Location.Service).All(c => Off(c.Value));
            bool allKnown = readAfter.Count > 0 && readAfter.All(c => Off(c.Value) || On(c.Value));
            if (serviceOff && allKnown)
            {
                return new ExtraOutcome
                {
                    State = ExtraState.Fixed,
                    Message = FixedMessage + (backup == null ? "" : " (پشتیبان تنظیمات: " + backup + ")")
                };
            }
            return new ExtraOutcome
            {
                State = ExtraState.Attention,
                Message = "خاموش کردن کاهش پژواک صدا تأیید نشد" + (failures.Count == 0 ? "" : " (" + string.Join("؛ ", failures.ToArray()) + ")")
                    + "؛ در تماس درسان‌دسک دکمهٔ «کیفیت صدا» ← «کاهش پژواک صدا در تماس» را خاموش کنید (یا در «تنظیمات ← عمومی»)."
            };
        }

        /// <summary>One configuration file, what it says and what it holds.</summary>
        internal sealed class Copy
        {
            internal AppConfigLocation Location;
            internal string Text;
            internal string Value;
            internal string Error;
            internal bool Encrypted;
            internal bool Readable { get { return Error == null; } }
        }
    }

    /// <summary>The production operations: the installed application and its configuration.</summary>
    internal sealed class NativeEchoOps : IEchoOps
    {
        private readonly Action<string> log;
        private readonly string backupName;
        private InstalledState state;

        internal NativeEchoOps(Action<string> log, string backupName = "EchoOption")
        {
            // A null log discards messages.
            this.log = log ?? (t => { });
            this.backupName = backupName;
        }

        private InstalledState State
        {
            get
            {
                // Detected once per instance. A null detection is not cached and is tried again on
                // the next access.
                return state ?? (state = UnifiedInstalled.DetectNative(delegate(string ignored) { }));
            }
        }

        public string AppVersion() { return State == null ? null : State.Version; }

        public string Executable()
        {
            // A fresh lookup first; the path recorded at detection time otherwise.
            try
            {
                string fresh = new NativeMilelixServiceSetup(delegate(string ignored) { }).FindExecutable(false);
                if (!string.IsNullOrEmpty(fresh))
                {
                    return fresh;
                }
            }
            catch (Exception) { }
            return State == null ? null : State.Executable;
        }

        public List<AppConfigLocation> Locations() { return MilelixAppConfig.SystemLocations(); }
        public byte[] Key() { return MilelixAppConfig.MachineKey(); }

        public byte[] Read(string path) { return File.ReadAllBytes(path); }

        public void Write(string path, byte[] data)
        {
            MilelixDataFiles.RequirePlainPath(path);
            // FileMode.Create truncates an existing file, and Flush(true) pushes the bytes to disk
            // so the read-back sees them.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(data, 0, data.Length);
                stream.Flush(true);
            }
        }

        public string Backup(IList<AppConfigLocation> files)
        {
            string folder = MilelixDataFiles.NewPrivateFolder(backupName, null);
            StringBuilder index = new StringBuilder();
            int count = 0;
            foreach (AppConfigLocation location in files)
            {
                // Numbered 01, 02 and so on, with service or user in the name, so files with the
                // same original name do not collide.
                string name = (++count).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "-" + (location.Service ? "service" : "user") + "-MilelixDesk2.toml";
                // With overwrite off, a clash throws rather than replacing a backup.
                File.Copy(location.Path, Path.Combine(folder, name), false);
                index.AppendLine(name + "\t" + location.Path);
            }
            // Files.txt maps each backup name to its original path, one tab-separated line per
            // file, in UTF-8 without a BOM.
            File.WriteAllText(Path.Combine(folder, "Files.txt"), index.ToString(), new UTF8Encoding(false));
            return folder;
        }

        public CommandResult RunOption(string executable, string arguments)
        {
            // Only a MilelixDesk program file is ever run.
            if (!NativeMilelixServiceSetup.ProductFile(executable))
            {
                // Exit code -1 makes Refused count this as a refusal.
                return new CommandResult { ExitCode = -1, Output = "not a MilelixDesk program file" };
            }
            return DiagnosticEngine.RunCommand(executable, arguments, 20000);
        }

        public CommandResult RunOptionAsSystem(string executable, string arguments)
        {
            if (!NativeMilelixServiceSetup.ProductFile(executable))
            {
                return new CommandResult { ExitCode = -1, Output = "not a MilelixDesk program file" };
            }
            return SystemTask.Run(executable, arguments, 30000, log);
        }

        public bool Administrator
        {
            get
            {
                try
                {
                    using (System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                    {
                        // Under UAC, this is true only when the process runs elevated; any failure
                        // counts as not administrator.
                        return new System.Security.Principal.WindowsPrincipal(identity).IsInRole(
                            System.Security.Principal.WindowsBuiltInRole.Administrator);
                    }
                }
                catch (Exception) { return false; }
            }
        }

        public void Wait(int milliseconds)
        {
            System.Threading.Thread.Sleep(milliseconds);
        }

        public void Log(string text) { log(text); }
    }

    /// <summary>
    /// Runs one command as <c>SYSTEM</c> through a throwaway scheduled task, and waits for it.
    /// </summary>
    /// <remarks>
    /// Output is collected through a file because a redirected pipe does not survive the hand
    /// off to the account that has to perform the write.
    /// </remarks>
    internal static class SystemTask
    {
        internal static CommandResult Run(string executable, string arguments, int timeoutMs, Action<string> log)
        {
            // Creating a task that runs as SYSTEM needs administrator rights.
            MaintenanceSecurity.RequireAdministrator();
            string folder = MilelixDataFiles.NewPrivateFolder("SystemTask", null);
            string script = Path.Combine(folder, "run.cmd");
            string output = Path.Combine(folder, "output.txt");
            string finished = Path.Combine(folder, "done.txt");
            // cmd expands %...% in a batch file, so literal percent signs are doubled. Output and
            // errors go to output.txt, and done.txt is written only after the command ends, so its
            // existence marks completion.
            File.WriteAllText(script, "@echo off\r\n\"" + executable.Replace("%", "%%") + "\" " + arguments.Replace("%", "%%") + " > \"" + output + "\" 2>&1\r\n"
                + "echo %ERRORLEVEL% > \"" + finished + "\"\r\n", Encoding.Default);
            // A random name keeps concurrent runs or leftovers from clashing; /f below replaces a
            // task with the same name.
            string task = "MilelixUnified-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string schtasks = NativeServerReach.System32("schtasks.exe");
            try
            {
                CommandResult created = DiagnosticEngine.RunCommand(schtasks,
                    "/create /tn \"" + task + "\" /ru SYSTEM /rl HIGHEST /sc once /st 00:00 /f /tr \"\\\"" + script + "\\\"\"", 15000);
                log("SYSTEM task create: exit=" + created.ExitCode);
                if (created.TimedOut || created.ExitCode != 0)
                {
                    return new CommandResult { ExitCode = -1, Output = "schtasks /create failed: " + (created.Output ?? "").Trim() };
                }
                // Its exit code is logged but not checked; the wait for done.txt decides.
                CommandResult started = DiagnosticEngine.RunCommand(schtasks, "/run /tn \"" + task + "\"", 15000);
                log("SYSTEM task run: exit=" + started.ExitCode);
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                // Polled every 300 ms until done.txt appears or timeoutMs passes.
                while (!File.Exists(finished) && watch.ElapsedMilliseconds < timeoutMs)
                {
                    System.Threading.Thread.Sleep(300);
                }
                if (!File.Exists(finished))
                {
                    // The script never wrote its exit code: a timeout, never success.
                    return new CommandResult { ExitCode = -1, TimedOut = true, Output = "SYSTEM task did not finish" };
                }
                // Give the operating system a moment to finish writing the output file before
                // deleting the folder in the finally block.
                System.Threading.Thread.Sleep(200);
                int value;
                // echo leaves a space and a line break after the number, hence Trim.
                int.TryParse(File.ReadAllText(finished).Trim(),
                    System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture,
                    out value);
                return new CommandResult
                {
                    ExitCode = value,
                    Output = File.Exists(output) ? File.ReadAllText(output) : ""
                };
            }
            finally
            {
                // The task and the folder are removed on every path, timeouts included, and
                // failures to remove them are ignored.
                try { DiagnosticEngine.RunCommand(schtasks, "/delete /tn \"" + task + "\" /f", 15000); }
                catch (Exception) { }
                try { Directory.Delete(folder, true); }
                catch (Exception) { }
            }
        }
    }
}
