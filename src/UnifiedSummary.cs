using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// Summary sentence for the unified run. Pure: takes the repair and
    /// check outcomes and returns the one sentence the window shows.
    /// </summary>
    internal static class UnifiedSummary
    {
        // Numbers shown in the interface are Persian digits in this product.
        internal static string Fa(int n)
        {
            // Invariant formatting keeps the minus sign Latin; only the digits map, e.g. 205
            // becomes "۲۰۵" and -3 becomes "-۳".
            var latin = n.ToString(CultureInfo.InvariantCulture).ToCharArray();
            for (int i = 0; i < latin.Length; i++)
                if (latin[i] >= '0' && latin[i] <= '9') latin[i] = (char)('۰' + (latin[i] - '0'));
            return new string(latin);
        }

        /// <summary>
        /// problems = failed checks plus repair and run warnings; notes = checks
        /// that ended in a warning. Healthy means both are zero.
        /// </summary>
        internal static string Text(int repairs, int problems, int notes, out SummaryTone tone)
        {
            // Negative counts are treated as zero, so a bad count cannot pick the wrong tone.
            repairs = Math.Max(0, repairs);
            problems = Math.Max(0, problems);
            notes = Math.Max(0, notes);
            var fixedText = repairs > 0 ? Fa(repairs) + " مورد خودکار اصلاح شد" : "";
            var notesText = Fa(notes) + " نکته برای بررسی در جدول آمده است (ردیف‌های «نیازمند بررسی»).";

            // Order matters: Healthy needs both counts at zero, Notes comes next, and any problem
            // wins. E.g. repairs 2, problems 0, notes 3 gives the Notes tone.
            if (problems == 0 && notes == 0)
            {
                tone = SummaryTone.Healthy;
                return "همه‌چیز سالم است." + (repairs > 0 ? " " + fixedText + "." : "") + "\r\nنتیجه و گزارش روی میزکار ذخیره شد.";
            }
            if (problems == 0)
            {
                tone = SummaryTone.Notes;
                return "مشکلی پیدا نشد" + (repairs > 0 ? "؛ " + fixedText : "") + ".\r\n" + notesText;
            }
            tone = SummaryTone.Problems;
            return Fa(problems) + " مشکل پیدا شد" + (repairs > 0 ? "؛ " + fixedText : "") +
                (notes > 0 ? "؛ " + Fa(notes) + " نکتهٔ دیگر هم برای بررسی هست" : "") +
                ".\r\nراه‌حل هر مورد در جدول و «گزارش نتیجه» آمده است.";
        }

        // Classifies from the data the window already holds, instead of
        // re-parsing the text the user sees.
        internal static void Count(UnifiedOutcome outcome, out int problems, out int notes)
        {
            problems = 0; notes = 0;
            if (outcome == null) return;
            // Repair and run warnings count even when there is no scan result.
            problems = outcome.RepairWarnings.Count + outcome.Warnings.Count;
            if (outcome.Scan == null) return;
            foreach (var result in outcome.Scan.Results)
            {
                // Only Error and Warning levels count; any other level adds to neither.
                if (result.Level == DiagnosticLevel.Error) problems++;
                else if (result.Level == DiagnosticLevel.Warning) notes++;
            }
        }
    }

    /// <summary>
    /// Appends one timestamped line to the persistent troubleshooting log.
    /// Writers in this process take a lock; the file is opened in append mode
    /// and shared for read, write and delete, and an IO error is retried a few
    /// times with a short pause.
    /// </summary>
    internal static class UnifiedRunLog
    {
        /// <summary>
        /// The lock serializes writers in this process only; other processes rely on the share mode
        /// below.
        /// </summary>
        private static readonly object Gate = new object();

        internal static bool Append(string path, string text)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Round-trip format with offset, so lines written under different time zones can still
            // be compared.
            var stamp = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);
            var line = stamp + " | " + text + "\r\n";
            lock (Gate)
            {
                // Up to five tries, pausing 40, 80, 120, 160 and 200 ms, about 0.6 s in all. The
                // pauses happen under the lock, so other writers wait.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        using (var f = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                        using (var w = new StreamWriter(f, new UTF8Encoding(false)))
                            w.Write(line);
                        return true;
                    }
                    catch (IOException)
                    {
                        // Only IOException, such as a sharing clash, is retried; access denied and
                        // any other error give up at once.
                        System.Threading.Thread.Sleep(40 * (attempt + 1));
                    }
                    catch (UnauthorizedAccessException) { return false; }
                    catch (Exception) { return false; }
                }
            }
            // Reached only after five failed IO attempts.
            return false;
        }
    }

    /// <summary>
    /// Copies the newest MSI setup logs into the report, bounded (latest 6,
    /// 24 MiB) and redacted like the rest of the report, so support can
    /// confirm a repair without asking for a separate file.
    /// </summary>
    internal static class MilelixMsiReport
    {
        internal const string Folder = "MSI";
        internal const int MaxFiles = 6;
        /// <summary>
        /// 24 MiB is 25,165,824 bytes, counted across all picked files together.
        /// </summary>
        internal const long MaxBytes = 24L * 1024 * 1024;

        // Both folders are searched; the updater's log folder first.
        internal static IEnumerable<string> SourceFolders()
        {
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MilelixDesk-Diagnostic", "UpdateLogs", Folder);
            yield return Path.Combine(Path.GetTempPath(), "MilelixDesk-MsiLogs");
        }

        // Newest first, at most MaxFiles; a file that would pass MaxBytes is
        // skipped without stopping the rest.
        internal static List<FileInfo> Pick(IEnumerable<FileInfo> files, DateTime since)
        {
            var picked = new List<FileInfo>();
            long bytes = 0;
            // Null entries, logs older than since and empty files are dropped before sorting
            // newest first.
            foreach (var f in (files ?? new FileInfo[0]).Where(delegate(FileInfo file) { return file != null && file.LastWriteTime >= since && file.Length > 0; }).OrderByDescending(delegate(FileInfo file) { return file.LastWriteTime; }))
            {
                if (picked.Count >= MaxFiles) break;
                // An oversized file is skipped and the loop goes on. With the 24 MiB cap, files of
                // 20, 10 and 3 MiB in newest-first order yield the 20 and the 3.
                if (bytes + f.Length > MaxBytes) continue;
                picked.Add(f); bytes += f.Length;
            }
            return picked;
        }

        internal static int CopyTo(string reportFolder, IEnumerable<string> sources, DateTime since)
        {
            var all = new List<FileInfo>();
            // null means the default folders; an empty list finds nothing.
            foreach (var folder in sources ?? SourceFolders())
            {
                try
                {
                    if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                        all.AddRange(new DirectoryInfo(folder).GetFiles("*.log", SearchOption.TopDirectoryOnly));
                }
                catch (Exception) { }
            }
            var picked = Pick(all, since);
            if (picked.Count == 0) return 0;
            var dest = Path.Combine(reportFolder, Folder);
            int copied = 0;
            foreach (var f in picked)
            {
                try
                {
                    // Reached only when something was picked, so no empty MSI folder is made.
                    Directory.CreateDirectory(dest);
                    var path = Path.Combine(dest, f.Name);
                    // Shared for write and delete so a log still held open by a running installer
                    // can be read.
                    using (var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var target = File.Create(path)) src.CopyTo(target);
                    copied++;
                }
                catch (Exception) { }
            }
            // Redaction runs on the copied folder only, and only when at least one file arrived.
            if (copied > 0) SupportRedactor.RedactFolder(dest, MilelixServers.KeepInReports());
            return copied;
        }
    }
}
