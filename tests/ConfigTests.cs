/*
 * Unit tests for the client-config repairs, run against in-memory fakes of their ops interfaces
 * instead of real files, registry and processes. FakeConfig keeps encoded TOML files by path and
 * records option runs and backups. FakeCopies and FakeCards do the same for installed copies and
 * network cards. Each test calls detect and fix steps in order, then checks both the returned
 * state and what the fake recorded, such as no backup or write when a fix is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PrilaVia.Tests
{
    /// <summary>
    /// Tests share no instance state; each fact builds its own fake, so they can run in any order.
    /// </summary>
    public class ConfigTests
    {
        /// <summary>
        /// A 32-byte key holding the values 1 through 32, used by every fake and test so Encode and
        /// Decode always meet the same key.
        /// </summary>
        static readonly byte[] TestKey = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

        // The client's config files in memory: the first is the service copy, the second the user's.
        sealed class FakeConfig : IIncomingOps
        {
            /// <summary>
            /// Maps a path to its encoded bytes. Write replaces the entry, so tests read results
            /// back through Text to see the decoded content.
            /// </summary>
            internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            /// <summary>
            /// Arguments of every option command, in call order; runs made as system carry a
            /// "SYSTEM " prefix so both paths can be told apart.
            /// </summary>
            internal readonly List<string> Runs = new List<string>();
            /// <summary>
            /// One entry per Backup call, listing the backed-up paths in the order they were given.
            /// </summary>
            internal readonly List<List<string>> Backups = new List<List<string>>();
            /// <summary>
            /// Defaults to true; tests set it to false to check the refusal path.
            /// </summary>
            internal bool Admin = true;
            internal string Version = "10.9.9.204", Exe;
            /// <summary>
            /// The service file is always created, encrypted or not as asked; the user file is
            /// plain text and is skipped only for null, so an empty string still creates one.
            /// </summary>
            internal FakeConfig(string service, bool encrypted, string user)
            {
                Files["svc/MilelixDesk2.toml"] = MilelixAppConfig.Encode(service, encrypted, TestKey);
                if (user != null) Files["usr/MilelixDesk2.toml"] = MilelixAppConfig.Encode(user, false, TestKey);
            }
            /// <summary>
            /// Decodes with the shared key and drops the encrypted flag.
            /// </summary>
            internal string Text(string path) { bool e; return MilelixAppConfig.Decode(Files[path], TestKey, out e); }
            public string AppVersion() { return Version; }
            public string Executable() { return Exe; }
            public List<AppConfigLocation> Locations()
            {
                // Only keys ending in "2.toml" count as config locations, so the extra
                // "svc/MilelixDesk.toml" can be read but is not listed; Service is true for keys
                // under "svc".
                return Files.Keys.Where(k => k.EndsWith("2.toml")).Select(k => new AppConfigLocation { Path = k, Label = k, Service = k.StartsWith("svc") }).ToList();
            }
            public byte[] Key() { return TestKey; }
            /// <summary>
            /// Throws FileNotFoundException for an absent path, the same way a missing file on disk
            /// would.
            /// </summary>
            public byte[] Read(string path) { if (!Files.ContainsKey(path)) throw new FileNotFoundException(path); return Files[path]; }
            public void Write(string path, byte[] data) { Files[path] = data; }
            /// <summary>
            /// The returned name is "backup-" plus the count after adding, so the first backup is
            /// "backup-1".
            /// </summary>
            public string Backup(IList<AppConfigLocation> files) { Backups.Add(files.Select(f => f.Path).ToList()); return "backup-" + Backups.Count; }
            public CommandResult RunOption(string executable, string arguments) { Runs.Add(arguments); return new CommandResult { ExitCode = 0, Output = "" }; }
            public CommandResult RunOptionAsSystem(string executable, string arguments) { Runs.Add("SYSTEM " + arguments); return new CommandResult(); }
            public bool Administrator { get { return Admin; } }
            /// <summary>
            /// A no-op, so tests never sleep.
            /// </summary>
            public void Wait(int milliseconds) { }
            public void Log(string text) { }
        }

        /// <summary>
        /// Options that limit incoming sessions; the [peers] table repeats approve-mode to show
        /// that only the [options] table is reset.
        /// </summary>
        const string Limited = "enc_id = 'x'\n\n[options]\napprove-mode = 'click'\nenable-keyboard = 'N'\nenable-audio = 'Y'\nverification-method = 'use-permanent-password'\n\n[peers]\napprove-mode = 'click'\n";

        [Fact]
        public void IncomingLimitsInTheConfigAreOfferedAndResetToDefaultsAfterABackup()
        {
            // Both the encrypted service copy and the plain user copy start with the same limits.
            var ops = new FakeConfig(Limited, true, Limited) { Exe = "app.exe" };
            // A second service file with an empty password, from which Detect reports
            // PermanentPassword as false.
            ops.Files["svc/MilelixDesk.toml"] = MilelixAppConfig.Encode("password = ''\n", true, TestKey);
            var found = MilelixIncomingLimits.Detect(ops);
            Assert.Equal("svc/MilelixDesk2.toml", found.From.Source);
            Assert.False(found.From.PermanentPassword);
            // enable-audio = 'Y' is not reported, so only the three limiting options are listed,
            // in this order.
            Assert.Equal(new[] { "approve-mode", "verification-method", "enable-keyboard" }, found.Limits.Select(l => l.Id));
            Assert.Equal(DiagnosticLevel.Warning, found.Limits.Single(l => l.Id == "verification-method").Level);
            // The question needs explicit confirmation and carries one fact per limit.
            var question = MilelixIncomingLimits.Question(found.Limits);
            Assert.True(question.Confirmation);
            Assert.Equal(3, question.Facts.Count);

            // Without admin rights Reset returns Attention, takes no backup and leaves the service
            // file as it was.
            ops.Admin = false;
            Assert.Equal(ExtraState.Attention, MilelixIncomingLimits.Reset(ops).State);
            Assert.Empty(ops.Backups);
            Assert.Equal("click", MilelixAppConfig.GetOption(ops.Text("svc/MilelixDesk2.toml"), "approve-mode"));

            ops.Admin = true;
            // With admin rights it backs up both files before editing, names the backup in its
            // message and runs the option command with an empty value.
            var done = MilelixIncomingLimits.Reset(ops);
            Assert.Equal(ExtraState.Fixed, done.State);
            Assert.Contains("backup-1", done.Message);
            Assert.Equal(new[] { "svc/MilelixDesk2.toml", "usr/MilelixDesk2.toml" }, ops.Backups.Single());
            Assert.Contains("--option approve-mode \"\"", ops.Runs);
            foreach (var path in new[] { "svc/MilelixDesk2.toml", "usr/MilelixDesk2.toml" })
            {
                var text = ops.Text(path);
                // After the reset neither file shows any limit, while enable-audio and the [peers]
                // table are unchanged.
                Assert.Empty(MilelixIncomingLimits.Limits(MilelixIncomingLimits.Config(text, path)));
                Assert.Equal("Y", MilelixAppConfig.GetOption(text, "enable-audio"));
                Assert.EndsWith("[peers]\napprove-mode = 'click'\n", text);
            }
            Assert.StartsWith("00", Encoding.ASCII.GetString(ops.Files["svc/MilelixDesk2.toml"]));
            // A second Reset finds nothing to do and returns Ok.
            Assert.Equal(ExtraState.Ok, MilelixIncomingLimits.Reset(ops).State);
        }

        [Fact]
        public void OldServersAreMovedOnlyWhereTheyAreUnreachable()
        {
            // Reach and LiveSource are static hooks; the originals are saved here and restored in
            // finally so other tests see them unchanged.
            var reach = MilelixOldServers.Reach;
            var live = MilelixOldServers.LiveSource;
            try
            {
                MilelixOldServers.LiveSource = () => null;
                var config = "[options]\ncustom-rendezvous-server = '203.0.113.230'\nrelay-server = '203.0.113.213'\n\n[other]\nx = 1\n";
                // Every host answers, so Fix keeps the servers, reports Healthy with LegacyText
                // and takes no backup.
                MilelixOldServers.Reach = (host, port) => true;
                var ops = new FakeConfig(config, true, null);
                var kept = MilelixOldServers.Fix(ops);
                Assert.Equal(ExtraState.Healthy, kept.State);
                Assert.Equal(MilelixOldServers.LegacyText, kept.Message);
                Assert.Empty(ops.Backups);

                // Only the relay answers: the rendezvous entry is replaced, the relay is kept, the
                // [other] table survives and exactly one backup is taken.
                MilelixOldServers.Reach = (host, port) => host == "203.0.113.213";
                var moved = MilelixOldServers.Fix(ops);
                Assert.Equal(ExtraState.Fixed, moved.State);
                var text = ops.Text("svc/MilelixDesk2.toml");
                Assert.Equal("203.0.113.49", MilelixAppConfig.GetOption(text, "custom-rendezvous-server"));
                Assert.Equal("203.0.113.213", MilelixAppConfig.GetOption(text, "relay-server"));
                Assert.EndsWith("[other]\nx = 1\n", text);
                Assert.Single(ops.Backups);
            }
            finally
            {
                MilelixOldServers.Reach = reach;
                MilelixOldServers.LiveSource = live;
            }
        }

        [Fact]
        public void EchoSuppressionIsTurnedOffOnlyWhenTheUserHasNotChosen()
        {
            // The user file is empty and the service file holds only an unrelated option, so the
            // user has made no choice.
            var ops = new FakeConfig("[options]\nother = 'a'\n", true, "");
            var fixedNow = MilelixEchoOption.Fix(ops);
            Assert.Equal(ExtraState.Fixed, fixedNow.State);
            // The echo option is written as 'N' into both files without losing the other option.
            Assert.All(new[] { "svc/MilelixDesk2.toml", "usr/MilelixDesk2.toml" }, p => Assert.Equal("N", MilelixAppConfig.GetOption(ops.Text(p), MilelixEchoOption.Option)));
            Assert.Equal("a", MilelixAppConfig.GetOption(ops.Text("svc/MilelixDesk2.toml"), "other"));
            DiagnosticLevel level;
            MilelixEchoOption.Detect(ops, out level);
            Assert.Equal(DiagnosticLevel.Ok, level);

            // The option is already 'Y' in a plain service file.
            var chosen = new FakeConfig("[options]\n" + MilelixEchoOption.Option + " = 'Y'\n", false, null);
            var before = chosen.Files["svc/MilelixDesk2.toml"];
            Assert.Equal(ExtraState.Info, MilelixEchoOption.Fix(chosen).State);
            // Assert.Same shows the stored array was never replaced, so nothing was written.
            Assert.Same(before, chosen.Files["svc/MilelixDesk2.toml"]);
        }

        /// <summary>
        /// Two installed copies in different registry views; Run removes the copy it uninstalls, so
        /// the next Installed call sees the change.
        /// </summary>
        sealed class FakeCopies : IOldCopyOps
        {
            internal readonly List<MilelixInstallationInfo> Copies = new List<MilelixInstallationInfo>
            {
                new MilelixInstallationInfo { DisplayText = "MilelixDesk 1.3.0", DisplayVersion = "1.3.0", ProductCode = "{A}", RegistryView = "32" },
                new MilelixInstallationInfo { DisplayText = "MilelixDesk 1.4.2", DisplayVersion = "1.4.2", ProductCode = "{B}", RegistryView = "64" }
            };
            internal readonly List<string> Ran = new List<string>();
            internal bool Admin;
            /// <summary>
            /// Returns a copy, so callers cannot change the fake's list.
            /// </summary>
            public List<MilelixInstallationInfo> Installed() { return Copies.ToList(); }
            public bool Administrator { get { return Admin; } }
            public List<MilelixDeskUpdater.UninstallCommand> Commands(IList<MilelixInstallationInfo> copies)
            {
                return copies.Select(c => new MilelixDeskUpdater.UninstallCommand { FileName = "msiexec", Arguments = "/x " + c.ProductCode, Description = c.DisplayText, Installation = c }).ToList();
            }
            public int Run(MilelixDeskUpdater.UninstallCommand command) { Ran.Add(command.Arguments); Copies.Remove(command.Installation); return 0; }
            public void Log(string text) { }
        }

        [Fact]
        public void TwoCopiesAreDetectedAndOnlyTheOlderIsRemoved()
        {
            var ops = new FakeCopies();
            // Without admin rights Fix returns Attention naming the older 1.3.0 and runs nothing.
            var asked = MilelixOldCopies.Fix(ops);
            Assert.Equal(ExtraState.Attention, asked.State);
            Assert.Contains("1.3.0", asked.Message);
            Assert.Empty(ops.Ran);
            ops.Admin = true;
            var done = MilelixOldCopies.Fix(ops);
            Assert.Equal(ExtraState.Fixed, done.State);
            // Only product {A}, the older copy, is uninstalled.
            Assert.Equal(new[] { "/x {A}" }, ops.Ran);
            // With a single copy left, a third call reports Healthy.
            Assert.Equal(ExtraState.Healthy, MilelixOldCopies.Fix(ops).State);
        }

        [Fact]
        public void EnvelopeRoundTripsInBothFormsAndRefusesAWrongKey()
        {
            // The ü checks that non-ASCII text survives both forms.
            const string text = "id = 'abc'\n[options]\nk = 'ü'\n";
            bool encrypted;
            Assert.Equal(text, MilelixAppConfig.Decode(MilelixAppConfig.Encode(text, false, TestKey), TestKey, out encrypted));
            Assert.False(encrypted);
            var sealedBytes = MilelixAppConfig.Encode(text, true, TestKey);
            Assert.Equal(text, MilelixAppConfig.Decode(sealedBytes, TestKey, out encrypted));
            Assert.True(encrypted);
            // The same envelope as the stored ID's.
            Assert.Equal("abc123", MilelixStoredId.Decrypt(Encoding.ASCII.GetString(MilelixAppConfig.Encode("abc123", true, TestKey)), TestKey));
            // XOR with 0x55 changes every byte of the key.
            var other = TestKey.Select(b => (byte)(b ^ 0x55)).ToArray();
            // A wrong key or a null key makes Decode throw InvalidDataException rather than return
            // text.
            Assert.Throws<InvalidDataException>(() => MilelixAppConfig.Decode(sealedBytes, other, out encrypted));
            Assert.Throws<InvalidDataException>(() => MilelixAppConfig.Decode(sealedBytes, null, out encrypted));
        }

        [Fact]
        public void OptionsAreReadAndSetInTheOptionsTableOnly()
        {
            // CRLF text with a top-level password, an escaped double-quoted value, a quoted key
            // followed by a comment, and a [peers] table that reuses a key.
            const string text = "password = 'p'\r\n\r\n[options]\r\nquoted = \"a\\\"b\"\r\n'k 2' = 'v' # note\r\n\r\n[peers]\r\nonly-peer = 'x'\r\nquoted = 'peer'\r\n";
            Assert.Equal("a\"b", MilelixAppConfig.GetOption(text, "quoted"));
            Assert.Equal("v", MilelixAppConfig.GetOption(text, "k 2"));
            // Keys outside [options] are not found, even when they exist elsewhere.
            Assert.Null(MilelixAppConfig.GetOption(text, "only-peer"));
            Assert.Null(MilelixAppConfig.GetOption(text, "password"));
            bool changed;
            // Setting the value already stored returns the same string instance and reports no
            // change.
            Assert.Same(text, MilelixAppConfig.SetOption(text, "quoted", "a\"b", out changed));
            Assert.False(changed);
            // A value containing an apostrophe is written in place as a double-quoted string.
            var set = MilelixAppConfig.SetOption(text, "quoted", "it's", out changed);
            Assert.True(changed);
            Assert.Equal(text.Replace("\"a\\\"b\"", "\"it's\""), set);
            var added = MilelixAppConfig.SetOption(text, "new-key", "n", out changed);
            // A new key goes after the last line of [options] and keeps the file's CRLF endings.
            Assert.Equal(text.Replace("# note\r\n", "# note\r\nnew-key = 'n'\r\n"), added);
            // When there is no [options] table, one is appended after a blank line, using "\n"
            // endings.
            Assert.Equal("password = 'p'\n\n[options]\nnew-key = ''\n", MilelixAppConfig.SetOption("password = 'p'\n", "new-key", "", out changed));
        }

        /// <summary>
        /// The first card has an all-zero address; the override stays readable until a remove is
        /// recorded, and Restart gives the card a new address.
        /// </summary>
        sealed class FakeCards : ICloneMacOps
        {
            internal readonly List<string> Steps = new List<string>();
            internal byte[] Mac = { 2, 0, 0, 0, 0, 9 };
            internal bool ExportFails;
            public List<MacCard> Cards()
            {
                return new List<MacCard> { new MacCard { Id = "{0}", Name = "none", Mac = new byte[6] }, new MacCard { Id = "{1}", Name = "Ethernet", Mac = Mac, MacText = MilelixCloneMac.Text(Mac) } };
            }
            public string ClassKey(MacCard card) { return MilelixCloneMac.ClassRoot + "\\0007"; }
            public string Override(string classKey) { return Steps.Contains("remove") ? null : "020000000009"; }
            public string Model() { return "Vendor Virtual Machine"; }
            /// <summary>
            /// The step is recorded before the possible throw, so a failed export still shows in
            /// Steps.
            /// </summary>
            public void Export(string classKey, string file) { Steps.Add("export"); if (ExportFails) throw new IOException("denied"); File.WriteAllText(file, "REGEDIT4"); }
            public void RemoveOverride(string classKey) { Steps.Add("remove"); }
            public void Restart(MacCard card) { Steps.Add("restart " + card.Name); Mac = new byte[] { 0, 0x11, 0x22, 0x33, 0x44, 0x55 }; }
            public void Wait(int milliseconds) { }
            public void Log(string text) { }
        }

        [Fact]
        public void ManualCardAddressIsRemovedOnlyAfterItsBackup()
        {
            // A unique temp folder for the registry export, deleted in finally.
            var folder = Path.Combine(Path.GetTempPath(), "clonemac-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var ops = new FakeCards { ExportFails = true };
                // Assess picks the Ethernet card and reports its override and the machine model.
                var state = MilelixCloneMac.Assess(ops);
                Assert.True(state.Applies);
                Assert.Equal("Ethernet", state.Card.Name);
                Assert.Equal("020000000009", state.Override);
                Assert.Equal("Vendor Virtual Machine", state.VmModel);
                // When the export fails, Fix reports not done and never removes the override.
                var refused = MilelixCloneMac.Fix(ops, state, folder);
                Assert.False(refused.Done);
                Assert.Equal(new[] { "export" }, ops.Steps);
                ops.ExportFails = false;
                var done = MilelixCloneMac.Fix(ops, state, folder);
                Assert.True(done.Done);
                // The order is export, then remove, then restart, so the override is only removed
                // once a backup exists.
                Assert.Equal(new[] { "export", "export", "remove", "restart Ethernet" }, ops.Steps);
                Assert.True(File.Exists(done.Backup));
                // The new address is read from the restarted card and written with dashes.
                Assert.Equal("00-11-22-33-44-55", done.NewMac);
                Assert.Equal("788229205", done.NewId);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void IdComesFromTheCardAddress()
        {
            Assert.Equal("976710655", MilelixCloneMac.IdFor(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }));
            // A five-byte address is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => MilelixCloneMac.IdFor(new byte[5]));
        }
    }
}
