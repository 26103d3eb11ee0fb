using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    /// <summary>
    /// The saved result of a unified run: the report folder, its copy on the desktop, and the
    /// detail text of a diagnostic row.
    /// </summary>
    internal static class UnifiedReport
    {
        /// <summary>
        /// A row's detail: its finding, then its solution on the next line; blank parts are left
        /// out.
        /// </summary>
        internal static string Detail(DiagnosticResult row)
        {
            if (row == null) return "";
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(row.Finding)) parts.Add(row.Finding.Trim());
            if (!string.IsNullOrWhiteSpace(row.Solution)) parts.Add(row.Solution.Trim());
            return string.Join("\r\n", parts);
        }

        internal const string ReportFile = "Report.txt";
        internal const string RunLogFile = "RunLog.txt";
        internal const string ScanFolder = "Scan";

        /// <summary>
        /// Saves the outcome with the run log and returns the saved report's path: a folder next
        /// to the run log (named after it) holding the report text, a copy of the run log, the
        /// scan package unpacked and the MSI logs written since the run started.
        /// </summary>
        internal static string Save(UnifiedOutcome outcome, string runLog)
        {
            string folder = Path.Combine(Path.GetDirectoryName(runLog), Path.GetFileNameWithoutExtension(runLog) + "-Report");
            Directory.CreateDirectory(folder);
            var lines = new List<string>();
            lines.Add("dalmeza | گزارش نتیجه — ابزار " + UnifiedToolUpdate.Current);
            lines.Add("Saved: " + DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture));
            lines.Add("Run log: " + Path.GetFileName(runLog));
            lines.Add("Windows: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)"));
            lines.Add("نسخهٔ نصب‌شده: " + (outcome.CurrentVersion ?? "-") + " | نسخهٔ موجود: " + (outcome.AvailableVersion ?? "-"));
            lines.Add("Completed: " + outcome.Completed + " | Blocked: " + outcome.Blocked + " | Restart required: " + outcome.RestartRequired);
            if (!string.IsNullOrWhiteSpace(outcome.TopNotice)) lines.Add("توجه: " + outcome.TopNotice);
            if (!string.IsNullOrWhiteSpace(outcome.Error)) lines.Add("خطا: " + outcome.Error);
            Section(lines, "اصلاح خودکار", outcome.Repairs.Distinct());
            Section(lines, "سالم", outcome.Healthy.Distinct());
            Section(lines, "نیازمند بررسی", outcome.Attention);
            Section(lines, "اطلاع", outcome.Notes.Distinct());
            DiagnosticRun scan = outcome.Scan;
            if (scan != null)
            {
                lines.Add("");
                lines.Add("== بررسی‌ها ==");
                foreach (DiagnosticResult row in scan.Results.Where(r => r != null))
                {
                    lines.Add("[" + row.Level + "] " + row.Title + " — " + row.Status);
                    foreach (string part in Detail(row).Split(new[] { "\r\n" }, StringSplitOptions.None))
                        if (part.Length > 0) lines.Add("    " + part);
                }
                if (scan.ClockVerification != null)
                    lines.Add("Clock: " + scan.ClockVerification.State + "; offset " +
                        (scan.ClockVerification.OffsetSeconds == null ? "-" : scan.ClockVerification.OffsetSeconds.Value.ToString("0.#", CultureInfo.InvariantCulture) + " s") +
                        "; source " + scan.ClockVerification.Source + "; " + scan.ClockVerification.Message);
                if (!string.IsNullOrEmpty(scan.PackagePath))
                {
                    // Unpacked so its logs are redacted with the rest when exported.
                    string unpacked = Path.Combine(folder, ScanFolder);
                    try
                    {
                        if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
                        ZipFile.ExtractToDirectory(scan.PackagePath, unpacked);
                        lines.Add("Scan package: " + Path.GetFileName(scan.PackagePath) + " (in " + ScanFolder + ")");
                    }
                    catch (Exception error) { lines.Add("Scan package not added: " + error.Message); }
                }
            }
            DateTime since = RunStarted(runLog);
            if (File.Exists(runLog)) File.Copy(runLog, Path.Combine(folder, RunLogFile), true);
            else lines.Add("Run log: none written");
            int msi = MilelixMsiReport.CopyTo(folder, null, since);
            lines.Add("MSI logs since " + since.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ": " + msi);
            File.WriteAllLines(Path.Combine(folder, ReportFile), lines, new UTF8Encoding(true));
            return folder;
        }

        private static void Section(List<string> lines, string title, IEnumerable<string> items)
        {
            var list = items.Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
            if (list.Count == 0) return;
            lines.Add("");
            lines.Add("== " + title + " ==");
            foreach (string item in list) lines.Add("- " + item.Replace("\r\n", "\r\n  "));
        }

        /// <summary>
        /// The time of the run log's first line (UnifiedRunLog stamps every line); now when the
        /// log is missing or unreadable, so no older MSI log is taken for this run's.
        /// </summary>
        private static DateTime RunStarted(string runLog)
        {
            try
            {
                string first = File.ReadLines(runLog).FirstOrDefault();
                DateTimeOffset stamp;
                if (first != null && first.IndexOf(" | ", StringComparison.Ordinal) > 0 &&
                    DateTimeOffset.TryParse(first.Substring(0, first.IndexOf(" | ", StringComparison.Ordinal)),
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp))
                    return stamp.LocalDateTime;
            }
            catch (Exception) { }
            return DateTime.Now;
        }

        /// <summary>
        /// Puts a single file for support on the desktop from the saved report: a zip of the
        /// report folder, redacted on a temporary copy; returns its path.
        /// </summary>
        internal static string ExportToDesktop(string savedReport)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktop)) throw new IOException("پوشهٔ دسکتاپ پیدا نشد.");
            Directory.CreateDirectory(desktop);
            string staging = Path.Combine(Path.GetTempPath(), "Milelix-Report-" + Guid.NewGuid().ToString("N"));
            string zip = Path.Combine(desktop, "Milelix-Report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
                "-" + Guid.NewGuid().ToString("N").Substring(0, 4) + ".zip");
            try
            {
                Directory.CreateDirectory(staging);
                if (File.Exists(savedReport))
                    File.Copy(savedReport, Path.Combine(staging, Path.GetFileName(savedReport)));
                else
                    foreach (string file in Directory.GetFiles(savedReport, "*", SearchOption.AllDirectories))
                    {
                        string target = Path.Combine(staging, file.Substring(savedReport.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target);
                    }
                SupportRedactor.RedactFolder(staging, MilelixServers.KeepInReports());
                ZipFile.CreateFromDirectory(staging, zip);
                return zip;
            }
            catch
            {
                try { if (File.Exists(zip)) File.Delete(zip); } catch (Exception) { }
                throw;
            }
            finally
            {
                try { Directory.Delete(staging, true); } catch (Exception) { }
            }
        }
    }
}
