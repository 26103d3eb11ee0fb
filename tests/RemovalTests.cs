/*
 * Covers the removal side of a reinstall. A refused download must stop an ID-reset reinstall
 * before anything is closed, removed or backed up. Windows Installer product codes must pack into
 * registry key form. Orphaned uninstall entries must be picked out and dropped from the list.
 * Config files must be captured, verified, restored and handed on only to the same user. Each test
 * works inside a fresh temporary folder that the constructor creates and Dispose deletes, and
 * Write puts every seeded file under it. One test changes static switches on UnifiedUpdate and
 * puts them back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PrilaVia.Tests
{
    public class RemovalTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, and the GUID suffix gives each instance its
        /// own folder, so tests never see each other's files.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "RemovalTests-" + Guid.NewGuid().ToString("N"));

        public RemovalTests() { Directory.CreateDirectory(temp); }
        public void Dispose() { Directory.Delete(temp, true); }

        /// <summary>
        /// Creates any missing parent folders first, then writes the text. It returns the full path
        /// so tests can compare it with paths the code under test reports.
        /// </summary>
        string Write(string relative, string text)
        {
            string path = Path.Combine(temp, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void IdResetWhoseDownloadIsRefusedFailsAtTheDownloadAndRemovesNothing()
        {
            string app = Write("app/MilelixDesk.exe", "program");
            // ResetRandomId makes the ID reset one of the stages the run could reach. That is why
            // the test later checks that MilelixIdReset.Stage never shows up among the recorded
            // stages.
            MilelixUpdatePlan plan = new MilelixUpdatePlan
            {
                // Loopback is refused by the download policy before any transport is used.
                InstallerUrl = "https://127.0.0.1/download/MilelixDesk-1.4.2-x86_64.msi",
                InstallerFileName = "MilelixDesk-1.4.2-x86_64.msi",
                MinimumVersion = new Version(1, 4, 2),
                ArchitectureLabel = "x64",
                ResetRandomId = true
            };
            // The old installation points at the real file written above. The final check on that
            // file's content therefore shows whether any uninstall or deletion reached it.
            plan.OldInstallations.Add(new MilelixInstallationInfo
            {
                DisplayText = "MilelixDesk", DisplayVersion = "1.2.0", ParsedVersion = new Version(1, 2, 0),
                InstallLocation = Path.GetDirectoryName(app), UninstallString = "\"" + app + "\" --uninstall",
                RegistryKeyName = "MilelixDesk", RegistryHive = "HKEY_LOCAL_MACHINE", RegistryView = "Registry64"
            });
            List<string> stages = new List<string>();
            bool asked = false;
            // The three edition switches are saved so the finally block can restore them. Left
            // changed, they would carry over into any other test that reads them.
            bool? target = UnifiedUpdate.TargetX64;
            bool allow = UnifiedUpdate.AllowServerEdition, require = UnifiedUpdate.RequireServerEdition;
            MilelixUpdateResult result;
            try
            {
                // The package fits the edition asked for, so only the download can refuse it.
                UnifiedUpdate.TargetX64 = true; UnifiedUpdate.AllowServerEdition = false; UnifiedUpdate.RequireServerEdition = false;
                // Both confirmation callbacks set asked and agree to everything, so reaching
                // either one would turn asked true. stages.Add records every stage name the run
                // reports.
                result = MilelixDeskUpdater.ExecuteMarked(plan, null,
                    scan => { asked = true; return true; }, processes => { asked = true; return true; }, stages.Add);
            }
            finally { UnifiedUpdate.TargetX64 = target; UnifiedUpdate.AllowServerEdition = allow; UnifiedUpdate.RequireServerEdition = require; }

            Assert.False(result.Success);
            // The failure is reported by its stage label. The same label must also appear in the
            // log line, so both the result field and the log are checked.
            Assert.Equal("دریافت فایل نصب", result.FailureStage);
            Assert.False(string.IsNullOrEmpty(result.FailureReason));
            Assert.Contains(result.LogLines, l => l.Contains("Install stopped; stage=دریافت فایل نصب"));
            // Nothing was stopped, removed or cleared: no later stage ran and no backup was made.
            Assert.DoesNotContain(stages, s => s.Contains("بستن") || s.Contains("حذف") || s == MilelixIdReset.Stage);
            Assert.False(asked);
            Assert.Null(result.DataBackupDirectory);
            Assert.Equal("program", File.ReadAllText(app));
        }

        [Theory]
        [InlineData("{01234567-89AB-CDEF-0123-456789ABCDEF}", "76543210BA98FEDC1032547698BADCFE")]
        [InlineData("MilelixDesk", null)]
        [InlineData("{00000000-0000-0000-0000-000000000000}", null)]
        public void ProductCodesPackTheWayWindowsInstallerKeysThem(string code, string packed)
        {
            // Packing follows the Windows Installer layout. The first three GUID groups are
            // reversed whole, and each later byte has its two hex digits swapped. So 01234567
            // becomes 76543210, 89AB becomes BA98, and 0123 becomes 1032. The other two rows
            // expect null.
            Assert.Equal(packed, MilelixMsiRegistration.Pack(code));
        }

        [Fact]
        public void RegistryCleanupTakesOnlyEntriesWhoseUninstallerAndProgramAreGone()
        {
            string uninstaller = Write("kept/uninstall.exe", "x");
            string stillThere = Write("files/MilelixDesk.exe", "x");
            // Builds an uninstall entry with only the fields the cleanup looks at: name, key name,
            // hive, view and uninstall command.
            Func<string, string, MilelixInstallationInfo> info = (name, uninstall) => new MilelixInstallationInfo
            {
                DisplayText = name, RegistryKeyName = name, RegistryHive = "HKEY_LOCAL_MACHINE", RegistryView = "Registry64", UninstallString = uninstall
            };
            // The five entries are an uninstaller that exists, one that is missing, an MsiExec
            // command, a missing program whose install folder still holds a file, and no command
            // at all.
            MilelixInstallationInfo working = info("Working", "\"" + uninstaller + "\" /S");
            MilelixInstallationInfo gone = info("Gone", Path.Combine(temp, "missing", "uninstall.exe") + " --uninstall");
            MilelixInstallationInfo msi = info("{01234567-89AB-CDEF-0123-456789ABCDEF}", "MsiExec.exe /X{01234567-89AB-CDEF-0123-456789ABCDEF}");
            MilelixInstallationInfo filesLeft = info("FilesLeft", "\"" + Path.Combine(temp, "files", "gone.exe") + "\"");
            filesLeft.InstallLocation = Path.GetDirectoryName(stillThere);
            MilelixInstallationInfo noCommand = info("NoCommand", null);
            List<MilelixInstallationInfo> all = new List<MilelixInstallationInfo> { working, gone, msi, filesLeft, noCommand };

            // The scan is expected to pick only Gone and NoCommand. Working still has its
            // uninstaller, FilesLeft still has a file in its install location, and the MsiExec
            // entry is not picked. The key path is RegistryKeyName under the standard Uninstall
            // key.
            RegistryCleanupScan scan = MilelixRegistryCleanup.Scan(all, false);
            Assert.Equal(new[] { gone, noCommand }, scan.Entries.Select(e => e.Installation));
            Assert.Equal(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Gone", scan.Entries[0].Key);

            // Removed entries leave only the installations that still need their uninstall; a
            // partial removal keeps every one of them.
            MilelixUpdateResult result = new MilelixUpdateResult();
            // The remover adds a note and reports every entry removed, and the predicate answers
            // false. The entries the scan picked are then left out of the returned list, and the
            // remover's note reaches the result's log.
            List<MilelixInstallationInfo> left = MilelixReinstallCleanup.Complete(all, scan, true, s => false, (entries, notes) => { notes.Add("removed"); return entries.Count; }, result);
            Assert.Equal(new[] { working, msi, filesLeft }, left);
            Assert.Contains("removed", result.LogLines);
            // In both of the next calls the list comes back whole. In this one the remover reports
            // one removal out of the two scanned entries. In the next one removal is declined, and
            // its remover throws to show it is not called.
            Assert.Equal(all, MilelixReinstallCleanup.Complete(all, scan, true, s => true, (entries, notes) => 1, new MilelixUpdateResult()));
            Assert.Equal(all, MilelixReinstallCleanup.Complete(all, scan, false, s => false, (entries, notes) => { throw new InvalidOperationException("not asked"); }, new MilelixUpdateResult()));
        }

        [Fact]
        public void ConfigBackupCapturesVerifiesAndRestores()
        {
            // The data root lives in the temp folder, and the files under its config subfolder are
            // the ones the backup looks at.
            MilelixDataRoot root = new MilelixDataRoot { Key = "Roaming-0", Path = Path.Combine(temp, "MilelixDesk") };
            string id = Write("MilelixDesk/config/MilelixDesk.toml", "id = 'old'\n");
            string options = Write("MilelixDesk/config/MilelixDesk2.toml", "[options]\n");
            string elsewhere = Write("elsewhere.toml", "x");
            // Runs the ln command to make a symbolic link in the config folder that points outside
            // it, so this step needs a system with ln. The link is the file expected to be skipped
            // and reported through Skip.
            Process.Start("ln", "-s " + elsewhere + " " + Path.Combine(temp, "MilelixDesk", "config", "link.toml")).WaitForExit();
            string folder = Path.Combine(temp, "backup");
            Directory.CreateDirectory(folder);
            List<string> skipped = new List<string>();

            // Skip receives one call for each file left out. Verify is expected to pass right
            // after Capture.
            MilelixConfigBackup backup = new MilelixConfigBackup(root) { Skip = skipped.Add };
            backup.Capture(folder);
            backup.Verify();
            Assert.Equal(new[] { id, options }, backup.Receipt.Files.Select(f => f.Path).OrderBy(p => p));
            Assert.Equal(1, backup.Skipped);
            Assert.Single(skipped);

            // The installer rewrote one file and removed the other; both come back, and the
            // rewritten one is kept beside the backup.
            File.WriteAllText(id, "id = 'new'\n");
            File.Delete(options);
            backup.Restore(folder, delegate { });
            Assert.Equal("id = 'old'\n", File.ReadAllText(id));
            Assert.Equal("[options]\n", File.ReadAllText(options));
            // The rewritten file is found by searching the backup folder's subfolders for
            // MilelixDesk.toml outside the folder's top level. That is where the restore set aside
            // the installer's version.
            Assert.Equal("id = 'new'\n", File.ReadAllText(Directory.GetFiles(folder, "MilelixDesk.toml", SearchOption.AllDirectories).Single(f => Path.GetDirectoryName(f) != folder)));

            // A damaged backup is refused before anything is written.
            File.WriteAllText(id, "id = 'newer'\n");
            // Changing the top-level copy makes it differ from what the receipt recorded at
            // capture time.
            File.WriteAllText(Path.Combine(folder, "MilelixDesk.toml"), "id = 'tampered'\n");
            Assert.Throws<IOException>(() => backup.Verify());
            Assert.Throws<IOException>(() => backup.Restore(folder, delegate { }));
            Assert.Equal("id = 'newer'\n", File.ReadAllText(id));
        }

        [Fact]
        public void PendingConfigIsHandedOnlyToTheSameUser()
        {
            // A pending record ties a captured backup to the SID and data root it was taken for.
            MilelixDataRoot root = new MilelixDataRoot { Key = "Roaming-0", Path = Path.Combine(temp, "MilelixDesk") };
            Write("MilelixDesk/config/MilelixDesk.toml", "id = 'old'\n");
            string folder = Path.Combine(temp, "backup");
            Directory.CreateDirectory(folder);
            MilelixConfigBackup backup = new MilelixConfigBackup(root);
            backup.Capture(folder);
            string pending = Path.Combine(temp, "pending", "ConfigPending.txt");
            // The two SIDs differ only in their last part, so a match must compare the whole SID.
            const string owner = "S-1-5-21-1-2-3-1001", other = "S-1-5-21-1-2-3-1002";

            MilelixConfigHandoff.Save(backup, pending, owner);
            // For another user or another data root, Load returns null rather than throwing. A
            // caller can then treat a record meant for someone else as absent.
            Assert.Null(MilelixConfigHandoff.Load(root, pending, other));
            Assert.Null(MilelixConfigHandoff.Load(new MilelixDataRoot { Key = "User", Path = Path.Combine(temp, "Other") }, pending, owner));
            MilelixConfigBackup loaded = MilelixConfigHandoff.Load(root, pending, owner);
            loaded.Verify();
            // The loaded backup passes Verify and carries the same file hash as the one saved.
            Assert.Equal(backup.Receipt.Files.Single().Sha256, loaded.Receipt.Files.Single().Sha256);

            // Another user's restore does not use it up; the owner's does.
            MilelixConfigHandoff.Consume(loaded, pending, other);
            Assert.True(File.Exists(pending));
            MilelixConfigHandoff.Consume(loaded, pending, owner);
            Assert.Null(MilelixConfigHandoff.Load(root, pending, owner));

            // A record that points outside the root's config folder is refused.
            File.WriteAllText(pending, "sid\t" + owner + "\r\nroot\t" + root.Path + "\r\nreceipt\t" + folder + "\r\nfile\t" + Path.Combine(temp, "x.toml") + "\t" + Path.Combine(folder, "MilelixDesk.toml") + "\t10\tab\r\n");
            // The record is made of tab-separated lines: sid, root, receipt folder, then one line
            // per file with live path, backup path, size and hash. Here the live path lies outside
            // the config folder, and Load throws InvalidDataException instead of returning null.
            Assert.Throws<InvalidDataException>(() => MilelixConfigHandoff.Load(root, pending, owner));
        }
    }
}
