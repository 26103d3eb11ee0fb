/*
 * Covers what a run leaves behind for support. That includes the report folder saved beside the
 * run log, its export to the desktop as one zip with private addresses removed, the redaction
 * rules themselves, and the update confirmation dialog. The first test points the desktop at a
 * temporary folder through an environment variable and restores the old value in finally. The
 * dialog test finds controls by the names Buttons, Facts and Notice, so the form builder must keep
 * those names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace PrilaVia.Tests
{
    public class ReportTests
    {
        [Fact]
        public void RunReportIsSavedNextToTheLogAndExportedAsOneRedactedFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "report-test-" + Guid.NewGuid().ToString("N"));
            string desktop = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
            Directory.CreateDirectory(folder);
            try
            {
                // The desktop of this test is a temporary one (Mono reads it from XDG_DESKTOP_DIR).
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(folder, "Desktop"));
                // The run log name carries a time stamp and a suffix. Save is expected to create
                // its folder in the same directory as the log.
                string runLog = Path.Combine(folder, "Run-20261214-093000-abcdef.txt");
                // The log holds one service address with port and one private LAN address, so the
                // export can show which kind of address redaction keeps.
                UnifiedRunLog.Append(runLog, "Probe 203.0.113.73:21116 ok; local 192.168.1.23");
                var outcome = new UnifiedOutcome { CurrentVersion = "1.4.1", AvailableVersion = "1.4.2", TopNotice = "ساعت ویندوز اصلاح شد" };
                outcome.Repairs.Add("DNS اصلاح شد");
                outcome.Healthy.Add("سرویس در حال اجراست");
                outcome.Warnings.Add("پورت ۲۱۱۱۶ بسته است");
                outcome.Scan = new DiagnosticRun();
                outcome.Scan.Results.Add(new DiagnosticResult { Title = "دیوار آتش", Level = DiagnosticLevel.Error, Status = "مشکل", Finding = "قانون ورودی نیست", Solution = "قانون را بسازید" });

                // Save returns a folder, not a file. The report text and a copy of the run log sit
                // inside it under the ReportFile and RunLogFile names.
                string saved = UnifiedReport.Save(outcome, runLog);
                Assert.Equal(folder, Path.GetDirectoryName(saved));
                string report = File.ReadAllText(Path.Combine(saved, UnifiedReport.ReportFile));
                // Each list item is expected as a line starting with a dash. A scan result is
                // expected as its level in brackets, title, dash and status, with the finding and
                // the solution indented four spaces beneath.
                foreach (string line in new[] { "1.4.1", "1.4.2", "ساعت ویندوز اصلاح شد", "- DNS اصلاح شد", "- سرویس در حال اجراست",
                    "- پورت ۲۱۱۱۶ بسته است", "[Error] دیوار آتش — مشکل", "    قانون ورودی نیست", "    قانون را بسازید" })
                    Assert.Contains(line, report);
                Assert.True(File.Exists(Path.Combine(saved, UnifiedReport.RunLogFile)));

                // The zip's copy of the log is redacted: the LAN address is gone, while the
                // service address and its port remain.
                string exported = UnifiedReport.ExportToDesktop(saved);
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetDirectoryName(exported));
                using (ZipArchive zip = ZipFile.OpenRead(exported))
                {
                    string log = new StreamReader(zip.GetEntry(UnifiedReport.RunLogFile).Open()).ReadToEnd();
                    Assert.Contains("203.0.113.73:21116", log);
                    Assert.DoesNotContain("192.168.1.23", log);
                    Assert.NotNull(zip.GetEntry(UnifiedReport.ReportFile));
                }

                // A run that failed before anything was logged still gets its report.
                string failed = UnifiedReport.Save(new UnifiedOutcome { Error = "دسترسی رد شد" }, Path.Combine(folder, "Run-2.txt"));
                // Save still writes a report for a run log that was never created, and the
                // outcome's error appears in it behind its label.
                Assert.Contains("خطا: دسترسی رد شد", File.ReadAllText(Path.Combine(failed, UnifiedReport.ReportFile)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RedactionKeepsServiceAddressesAndHidesOtherAddressesAndTheProfile()
        {
            var keep = MilelixServers.KeepInReports();
            string text = "id 203.0.113.73:21116, lan 192.168.1.5, wan 5.6.7.8. os 10.0.19045.1 file C:\\Users\\ali\\Desktop\\x.txt " +
                "json \"C:\\\\Users\\\\ali\\\\AppData\" other C:\\Users\\alice";
            Assert.Equal("id 203.0.113.73:21116, lan [IP], wan [IP]. os 10.0.19045.1 file %USERPROFILE%\\Desktop\\x.txt " +
                "json \"%USERPROFILE%\\\\AppData\" other C:\\Users\\alice", SupportRedactor.Redact(text, keep, "C:\\Users\\ali"));

            // In a folder: UTF-16 logs (as msiexec writes them) are redacted in place, binary files are left alone.
            string folder = Path.Combine(Path.GetTempPath(), "redact-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "MSI"));
            try
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // The log is written in UTF-16 with the real profile path. The folder pass must
                // read that encoding and write the file back in it.
                File.WriteAllText(Path.Combine(folder, "MSI", "a.log"), "from 10.1.2.3 in " + profile + "\\Temp", Encoding.Unicode);
                // These bytes must come back unchanged, because the file is treated as binary and
                // not redacted.
                byte[] binary = { 0x50, 0x4B, 0, 0, 49, 46, 50, 46, 51, 46, 52 };
                File.WriteAllBytes(Path.Combine(folder, "b.zip"), binary);
                SupportRedactor.RedactFolder(folder, keep);
                Assert.Equal("from [IP] in %USERPROFILE%\\Temp", File.ReadAllText(Path.Combine(folder, "MSI", "a.log"), Encoding.Unicode));
                Assert.Equal(binary, File.ReadAllBytes(Path.Combine(folder, "b.zip")));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void DialogAsksWithItsOwnButtonsOrOnlyInforms()
        {
            // The installed entry's display text already includes its version, which the facts
            // check expects not to be shown twice.
            var plan = new MilelixUpdatePlan { InstallerUrl = "https://dorsandesk.ir/download/dorsandesk-windows-x86_64.msi",
                InstallerFileName = "dorsandesk-windows-x86_64.msi", DetectedVersion = "1.4.1", MinimumVersion = new Version(1, 4, 2), ArchitectureLabel = "64-bit" };
            plan.OldInstallations.Add(new MilelixInstallationInfo { DisplayText = "DeskApp 1.4.1", DisplayVersion = "1.4.1" });
            MilelixDialogModel confirm = MilelixDialogs.Reinstall(plan, true);
            using (Form form = MilelixDialogs.Create(confirm))
            {
                // A model with a primary text gets two buttons named Yes and Cancel that close the
                // form with those results. The second one is also the form's CancelButton, so
                // Escape picks it.
                Assert.Equal(new[] { "Yes", "Cancel" }, Buttons(form).Select(b => b.Name).ToArray());
                Assert.Equal(new[] { DialogResult.Yes, DialogResult.Cancel }, Buttons(form).Select(b => b.DialogResult).ToArray());
                Assert.Equal(confirm.PrimaryText, Buttons(form)[0].Text);
                Assert.Same(Buttons(form)[1], form.CancelButton);
                Assert.Equal(RightToLeft.Yes, form.RightToLeft);
                // Facts is a container whose child controls each show one fact. Their texts are
                // joined with a bar so a single Contains check can look across all of them.
                string facts = string.Join("|", form.Controls.Find("Facts", true)[0].Controls.Cast<Control>().Select(c => c.Text));
                Assert.Contains("1.4.2", facts);
                Assert.Contains("64-bit", facts);
                Assert.Contains(plan.InstallerUrl, facts);
                Assert.Contains("DeskApp 1.4.1", facts);
                Assert.DoesNotContain("1.4.1 1.4.1", facts);
                Assert.NotEmpty(form.Controls.Find("Notice", true));
            }
            // A model with no primary text gets one OK button and no facts panel, so the dialog
            // only informs.
            using (Form form = MilelixDialogs.Create(new MilelixDialogModel { Title = "t", Summary = "s", Tone = DialogTone.Error }))
            {
                Assert.Equal(new[] { DialogResult.OK }, Buttons(form).Select(b => b.DialogResult).ToArray());
                Assert.Empty(form.Controls.Find("Facts", true));
            }
            // Without a title the dialog still builds. Its buttons read the given primary text
            // followed by the shared cancel text.
            using (Form form = MilelixDialogs.Create(new MilelixDialogModel { Summary = "s", PrimaryText = "ادامه" }))
                Assert.Equal(new[] { "ادامه", MilelixDialogs.CancelText }, Buttons(form).Select(b => b.Text).ToArray());
        }

        /// <summary>
        /// Finds the control named Buttons anywhere in the form and returns its buttons in control
        /// order, where index 0 is the primary button.
        /// </summary>
        private static List<Button> Buttons(Form form)
        {
            return form.Controls.Find("Buttons", true)[0].Controls.OfType<Button>().ToList();
        }
    }
}
