/*
 * Covers the install path and its helpers. A full UnifiedInstall.Run is driven two ways: by
 * NativeInstallSteps over a real plan, and by a scripted IInstallSteps double. Further tests feed
 * the installer cache a fake HTTP opener and check exit-code handling, argument quoting, package
 * inspection, the upgrade-first decision and the discovery of installed copies in the registry.
 * Tests that change process-wide state restore it in finally blocks, even when an assertion
 * throws. That state is UnifiedUpdate.TargetX64, the CDN host held by MilelixDownloadPolicy, and
 * the current user's Uninstall registry key. The loopback, command and registry tests use real
 * sockets, processes and registry keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

namespace PrilaVia.Tests
{
    public class InstallTests
    {
        [Fact]
        public void InstallJobRefusesADownloadFromALoopbackServerAtTheDownloadStage()
        {
            // Port 0 lets the system pick a free port. The listener is there only so Pending can
            // show at the end that no connection came in.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // TargetX64 is static and nullable, so its prior value is kept here and put back in
            // finally.
            bool? target = UnifiedUpdate.TargetX64;
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                UnifiedUpdate.TargetX64 = true;
                // The address is plain http to loopback. The refusal reason is expected to name
                // https with the policy host.
                var plan = new MilelixUpdatePlan
                {
                    InstallerUrl = "http://127.0.0.1:" + port + "/dorsandesk-windows-x86_64.msi",
                    InstallerFileName = "dorsandesk-windows-x86_64.msi",
                    ArchitectureLabel = "x86_64",
                    RequireAuthenticodeSignature = true
                };
                var lines = new List<string>();
                // NativeInstallSteps gets null as its second argument and sends its log text into
                // lines, where the stopped-stage entry is looked for.
                MilelixUpdateResult result = UnifiedInstall.Run(new NativeInstallSteps(plan, null, lines.Add));
                Assert.False(result.Success);
                Assert.False(result.InstallStarted);
                // The stage label means "receiving the install file". InstallStarted is false
                // because acquisition fails before any installer runs.
                Assert.Equal("دریافت فایل نصب", result.FailureStage);
                Assert.Contains("https://" + MilelixDownloadPolicy.Host, result.FailureReason);
                Assert.Contains(lines, l => l.StartsWith("Install stopped; stage=دریافت فایل نصب"));
                // The policy refused the address before any request was made.
                Assert.False(listener.Pending());
            }
            finally
            {
                UnifiedUpdate.TargetX64 = target;
                listener.Stop();
            }
        }

        // The removal asks for a restart, the new version fails, and the previous one is put back without asking for one.
        sealed class RestartSteps : IInstallSteps, IInstallRescue
        {
            /// <summary>
            /// Counts EnsureService calls. The test expects none after the new version fails and
            /// the previous one is put back.
            /// </summary>
            internal int ServiceStarts;
            public bool HadPreviousInstall { get { return true; } }
            public bool RemoveBeforeInstall { get { return true; } }
            public string InstallerPath { get { return "new.msi"; } }
            public string LogPath { get { return null; } }
            public void Log(string text) { }
            public void Progress(int percent, string text) { }
            public void Pause(int milliseconds) { }
            public void Prepare() { }
            public void Acquire() { }
            public MilelixPackageInfo Inspect() { return new MilelixPackageInfo { VersionText = "1.5.0" }; }
            public void SaveCache() { }
            public void StopRunning() { }
            public void BackupConfig() { }
            public bool Uninstall() { return true; }
            /// <summary>
            /// Every attempt returns 1603, which the exit-code test shows is not a success, so the
            /// run must turn to the rescue steps.
            /// </summary>
            public int RunInstaller(int attempt) { return 1603; }
            public void RestoreConfig() { }
            public void EnsureService() { ServiceStarts++; }
            public void Cleanup(bool installStarted, bool succeeded) { }
            /// <summary>
            /// Null offers no upgrade-first choice, so the run takes the removal-then-install route
            /// that RemoveBeforeInstall asks for.
            /// </summary>
            public UpgradeChoice ChooseUpgradeFirst(MilelixPackageInfo package) { return null; }
            public void CapturePrevious() { }
            public bool PreviousAvailable { get { return true; } }
            public string PreviousVersion { get { return "1.4.1"; } }
            public bool OtherArchitectureValid { get { return false; } }
            public bool OldStillInstalled() { return false; }
            public string ReadLog(string path) { return ""; }
            /// <summary>
            /// The other-architecture rescue is closed (OtherArchitectureValid is false and the
            /// attempt is null). The previous version comes back with code 0.
            /// </summary>
            public RescueAttempt TryOtherArchitecture() { return null; }
            public RescueAttempt TryPrevious() { return new RescueAttempt { Ran = true, Success = true, Code = 0, Version = "1.4.1" }; }
        }

        [Fact]
        public void RestartAskedByTheRemovalStaysPendingWhenThePreviousVersionIsPutBack()
        {
            var steps = new RestartSteps();
            MilelixUpdateResult result = UnifiedInstall.Run(steps);
            Assert.False(result.Success);
            // The failure stage still names installing the new version, even though the rescue of
            // 1.4.1 succeeded.
            Assert.Equal("نصب نسخه جدید", result.FailureStage);
            // RestartRequired stays true: the restart the removal asked for is not dropped by the
            // successful rescue.
            Assert.True(result.RestartRequired);
            Assert.Equal(0, steps.ServiceStarts);
        }

        /// <summary>
        /// Builds a canned response. A null body stays null rather than an empty stream, and length
        /// is the declared Content-Length, which can differ from the real body size.
        /// </summary>
        static InstallerHttpResponse Answer(string address, int status, string location, byte[] body, long length)
        {
            return new InstallerHttpResponse { Status = status, Location = location, FinalAddress = address, Body = body == null ? null : new MemoryStream(body), ContentLength = length };
        }

        [Fact]
        public void SitePackageIsDownloadedThroughItsCdnRedirectCachedAndReused()
        {
            const string link = "https://dorsandesk.ir/download/dorsandesk-windows-x86_64.msi";
            const string file = "https://cdn.dorsandesk.ir/storage/uploads/dorsandesk-1.4.2-x86_64.msi";
            // Random(7) yields the same 200,000 bytes on every run. Its SHA-256, in lowercase hex
            // without dashes, is the form the cache record is compared against.
            byte[] package = new byte[200000];
            new Random(7).NextBytes(package);
            string sha;
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
            // A fresh folder per run keeps runs apart. The whole tree is removed in finally.
            string work = Path.Combine(Path.GetTempPath(), "install-tests-" + Guid.NewGuid().ToString("N"));
            string root = Path.Combine(work, "cache");
            Directory.CreateDirectory(work);
            // Sets the CDN host the policy will follow redirects to. It is reset to null in
            // finally so other tests are not affected.
            MilelixDownloadPolicy.ResetCdn("cdn.dorsandesk.ir");
            var requests = new List<string>();
            // cdnTarget and sent are captured by the opener lambda, so changing them later changes
            // what the fake server answers.
            string cdnTarget = file;
            long sent = package.Length;
            Func<string, InstallerHttpResponse> open = address =>
            {
                requests.Add(address);
                // The site link answers 302 to cdnTarget with an empty body. Every other address
                // gets the package, declared with sent as its length.
                return address == link ? Answer(address, 302, cdnTarget, new byte[0], 0) : Answer(address, 200, null, package, sent);
            };
            try
            {
                var progress = new List<int>();
                // The callback collects percentages, and every reported value must fall between 5
                // and 45.
                using (InstallerAcquisition first = InstallerCache.Acquire(link, Path.Combine(work, "a.msi"), root, open, (p, t) => progress.Add(p), null))
                {
                    Assert.False(first.Reused);
                    Assert.Equal(file, first.Record.FinalAddress);
                    Assert.Equal(package.Length, first.Record.Length);
                    Assert.Equal(sha, first.Record.Sha256);
                    Assert.True(progress.Count > 0 && progress.All(p => p >= 5 && p <= 45));
                    // Commits the validated download to the cache before disposal. The next
                    // Acquire is then expected to reuse it.
                    first.CommitValidated(true);
                }
                // Exactly two requests were made: the site link, then the redirect target it
                // named.
                Assert.Equal(new[] { link, file }, requests);
                // The reused copy is written to b.msi, and its bytes must match the original
                // package.
                using (InstallerAcquisition second = InstallerCache.Acquire(link, Path.Combine(work, "b.msi"), root, open, null, null))
                {
                    Assert.True(second.Reused);
                    Assert.Equal(sha, second.Record.Sha256);
                }
                Assert.Equal(package, File.ReadAllBytes(Path.Combine(work, "b.msi")));

                // A body shorter than its Content-Length is a network fault (retried in the other mode).
                sent = package.Length + 10;
                cdnTarget = "https://cdn.dorsandesk.ir/storage/uploads/dorsandesk-1.4.3-x86_64.msi";
                Assert.Throws<IOException>(() => InstallerCache.Acquire(link, Path.Combine(work, "c.msi"), root, open, null, null));
                // The site may send downloads only to the CDN host it names, under /storage/uploads/.
                cdnTarget = "https://cdn.other-host.example/storage/uploads/dorsandesk-1.4.3-x86_64.msi";
                // A redirect to a host other than the configured CDN fails as
                // InvalidOperationException, and the foreign address never reaches the opener.
                Assert.Throws<InvalidOperationException>(() => InstallerCache.Acquire(link, Path.Combine(work, "d.msi"), root, open, null, null));
                Assert.DoesNotContain(cdnTarget, requests);
            }
            finally
            {
                MilelixDownloadPolicy.ResetCdn(null);
                Directory.Delete(work, true);
            }
        }

        [Fact]
        public void InstallerExitCodesAndTheirMeanings()
        {
            // The second argument decides whether 3010 counts: accepted when false, refused when
            // true. 0 succeeds with either value and 1603 fails.
            Assert.True(MilelixDeskUpdater.IsSuccessfulInstallerExitCode(0, true));
            Assert.True(MilelixDeskUpdater.IsSuccessfulInstallerExitCode(3010, false));
            Assert.False(MilelixDeskUpdater.IsSuccessfulInstallerExitCode(3010, true));
            Assert.False(MilelixDeskUpdater.IsSuccessfulInstallerExitCode(1603, false));
            // InstallerExitMeaning has text for known codes such as 1603 and 1618, and returns
            // null for an unknown one like 4242.
            Assert.NotNull(MilelixDeskUpdater.InstallerExitMeaning(1618));
            Assert.Null(MilelixDeskUpdater.InstallerExitMeaning(4242));
            // The failure message holds the code with its meaning in parentheses, the package path
            // and the log path.
            string message = MilelixDeskUpdater.InstallFailedMessage(1603, @"C:\t\p.msi", @"C:\l\m.log");
            Assert.Contains("1603 (" + MilelixDeskUpdater.InstallerExitMeaning(1603) + ")", message);
            Assert.Contains(@"C:\t\p.msi", message);
            Assert.Contains(@"C:\l\m.log", message);
            // ErrorName begins with the Persian label for an msiexec exit code, then the same
            // code-and-meaning text. Empty MsiLogFacts are enough for that prefix.
            Assert.StartsWith("کد خروج msiexec 1618 (" + MilelixDeskUpdater.InstallerExitMeaning(1618) + ")", MilelixMsiLogVerdict.ErrorName(1618, new MsiLogFacts()));
        }

        /// <summary>
        /// Windows command-line rules are applied. A plain path stays bare, while an argument with
        /// a space, or an empty one, is wrapped in quotes. Backslashes before a quote or the
        /// closing quote are doubled: in a\\"b c the two backslashes become four plus one escaping
        /// the quote, and the trailing backslash of C:\a b\ becomes two.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Temp\a.msi", @"C:\Temp\a.msi")]
        [InlineData(@"C:\a b\", "\"C:\\a b\\\\\"")]
        [InlineData(@"a\\""b c", "\"a\\\\\\\\\\\"b c\"")]
        [InlineData("", "\"\"")]
        public void WindowsArgumentsAreQuotedSoTheyReadBackWhole(string argument, string quoted)
        {
            Assert.Equal(quoted, MilelixDeskUpdater.QuoteWindowsArgument(argument));
        }

        [Fact]
        public void PackageOlderThanTheRequiredVersionOrWithAnUncheckedSignatureIsRefused()
        {
            // The assembly that holds UnifiedInstall serves as the package, and its own
            // ProductVersion is the minimum the first call must accept.
            string exe = typeof(UnifiedInstall).Assembly.Location;
            Version own = MilelixInstallationInfo.ParseVersion(FileVersionInfo.GetVersionInfo(exe).ProductVersion);
            MilelixPackageInfo package = MilelixDeskUpdater.InspectPackage(exe, true, own, false);
            Assert.Equal(own, package.Version);
            // Requiring one major version above its own makes the package too old. The message
            // carries the Persian word for "older".
            var older = Assert.Throws<InvalidOperationException>(() => MilelixDeskUpdater.InspectPackage(exe, true, new Version(own.Major + 1, 0), false));
            Assert.Contains("قدیمی‌تر", older.Message);
            // When a signature is required, inspection refuses this file with a message naming the
            // digital signature.
            var unsigned = Assert.Throws<InvalidOperationException>(() => MilelixDeskUpdater.InspectPackage(exe, true, null, true));
            Assert.Contains("امضای دیجیتال", unsigned.Message);
            // An MSI whose Property table cannot be read is refused, saying what was not checked.
            string msi = Path.GetTempFileName();
            try
            {
                // Plain text is not a readable MSI, so inspection throws. Any exception type
                // passes.
                File.WriteAllText(msi, "not an installer");
                Assert.ThrowsAny<Exception>(() => MilelixDeskUpdater.InspectPackage(msi, false, null, false));
            }
            finally { File.Delete(msi); }
        }

        /// <summary>
        /// Builds an MSI at 1.4.2 with one Upgrade row for its own UpgradeCode, covering 0.0.0
        /// inclusive up to 1.4.2. RemoveExistingProducts is sequenced at 1501, right after
        /// InstallInitialize at 1500. Callers add old products and adjust fields.
        /// </summary>
        static UpgradeFacts Facts(params OldProductFact[] old)
        {
            var f = new UpgradeFacts
            {
                PackageIsMsi = true, UpgradeCode = "{11111111-2222-3333-4444-555555555555}", ProductCode = "{AAAAAAAA-0000-0000-0000-000000000002}",
                Version = new Version(1, 4, 2, 0), RemoveExistingProducts = 1501, InstallInitialize = 1500
            };
            f.Rows.Add(new UpgradeRow { UpgradeCode = f.UpgradeCode, VersionMin = "0.0.0", VersionMax = "1.4.2", Attributes = MilelixUpgradeFirst.MinInclusive });
            f.Old.AddRange(old);
            return f;
        }

        /// <summary>
        /// A related MSI gets a product code ending in 1 and an unrelated one ending in 9, while
        /// non-MSI copies get none. UnderTemp is judged against a single temp root.
        /// </summary>
        static OldProductFact Installed(string version, bool msi, bool related, string folder)
        {
            return new OldProductFact
            {
                Name = "MilelixDesk " + version, VersionText = version, Version = MilelixInstallationInfo.ParseVersion(version), Folder = folder,
                ProductCode = msi ? "{AAAAAAAA-0000-0000-0000-00000000000" + (related ? "1}" : "9}") : null,
                MsiInstalled = msi, Related = related, FilesPresent = true, UnderTemp = MilelixUpgradeFirst.UnderTemp(folder, new[] { @"C:\Users\u\AppData\Local\Temp" })
            };
        }

        [Fact]
        public void UpgradeFirstIsChosenOnlyWhenTheMsiRollsTheOldProductBack()
        {
            var old = Installed("1.3.9", true, true, @"C:\Program Files\MilelixDesk");
            // A related MSI 1.3.9 in Program Files falls inside the Upgrade row, so upgrading in
            // place is chosen.
            Assert.True(MilelixUpgradeFirst.Decide(Facts(old)).InPlace);
            // A stray copy outside Windows Installer in a temp folder does not count; elsewhere it does.
            Assert.True(MilelixUpgradeFirst.Decide(Facts(old, Installed("1.2.0", false, false, @"C:\Users\u\AppData\Local\Temp\x"))).InPlace);
            // The same stray non-MSI copy placed outside temp blocks the in-place upgrade.
            Assert.False(MilelixUpgradeFirst.Decide(Facts(old, Installed("1.2.0", false, false, @"D:\Apps\MilelixDesk"))).InPlace);
            // An unrelated MSI product blocks it as well.
            Assert.False(MilelixUpgradeFirst.Decide(Facts(old, Installed("1.3.0", true, false, @"D:\Other"))).InPlace);
            // An installed 1.4.2, equal to the package version, blocks it too.
            Assert.False(MilelixUpgradeFirst.Decide(Facts(Installed("1.4.2", true, true, @"C:\Program Files\MilelixDesk"))).InPlace);
            var early = Facts(old);
            // Removal sequenced at 1400, before InstallInitialize at 1500, rules out upgrading
            // first.
            early.RemoveExistingProducts = 1400;
            Assert.False(MilelixUpgradeFirst.Decide(early).InPlace);
            var reset = Facts(old);
            // The ResetRandomId flag rules it out, and so does a package that is not an MSI.
            reset.ResetRandomId = true;
            Assert.False(MilelixUpgradeFirst.Decide(reset).InPlace);
            Assert.False(MilelixUpgradeFirst.Decide(new UpgradeFacts { PackageIsMsi = false }).InPlace);
        }

        [Fact]
        public void CommandsReportTheirOutputAndAreEndedAtTheTimeout()
        {
            // This runs through /bin/sh, so it needs a Unix-style shell. Output holds both stdout
            // and stderr, and exit code 3 is passed back.
            CommandResult done = DiagnosticEngine.RunCommand("/bin/sh", "-c \"echo out; echo err 1>&2; exit 3\"", 5000);
            Assert.Equal(3, done.ExitCode);
            Assert.False(done.TimedOut);
            Assert.Contains("out", done.Output);
            Assert.Contains("err", done.Output);
            var clock = Stopwatch.StartNew();
            // A 20-second sleep with a 300 ms limit must report TimedOut and return within 5
            // seconds, so the process is not waited out.
            CommandResult hung = DiagnosticEngine.RunCommand("/bin/sleep", "20", 300);
            Assert.True(hung.TimedOut);
            Assert.True(clock.ElapsedMilliseconds < 5000);
        }

        // Key names compare without case, as Windows does (Mono's registry lowercases them).
        static bool Same(MilelixInstallationInfo i, string key) { return string.Equals(i.RegistryKeyName, key, StringComparison.OrdinalIgnoreCase); }

        [Fact]
        public void InstalledCopiesAreFoundByTheirExactNameAndSplitByWhetherTheyCanBeRemoved()
        {
            // Writes three entries with random names under the current user's Uninstall key, so
            // real entries are untouched, and deletes them in finally.
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            string code = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            string bare = "MilelixDeskTest" + Guid.NewGuid().ToString("N"), other = "Other" + Guid.NewGuid().ToString("N");
            using (var list = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(uninstall))
            {
                try
                {
                    // Keyed by a product code with an MsiExec uninstall string, this entry is
                    // expected in OldInstallations, with 1.3.9 padded to four parts and HKCU as
                    // its hive.
                    using (var k = list.CreateSubKey(code)) { k.SetValue("DisplayName", "MilelixDesk"); k.SetValue("DisplayVersion", "1.3.9"); k.SetValue("UninstallString", "MsiExec.exe /X" + code); }
                    // A matching name with an architecture suffix but no UninstallString is
                    // expected among the unresolved copies.
                    using (var k = list.CreateSubKey(bare)) { k.SetValue("DisplayName", "MilelixDesk (x64)"); k.SetValue("DisplayVersion", "1.2"); }
                    // A longer name with extra words must not be picked up by either list.
                    using (var k = list.CreateSubKey(other)) { k.SetValue("DisplayName", "MilelixDesk Helper Toolbar"); k.SetValue("UninstallString", "x.exe"); }
                    MilelixUpdatePlan plan = new MilelixUpdatePlan().AddInstalled();
                    MilelixInstallationInfo msi = Assert.Single(plan.OldInstallations, i => Same(i, code));
                    Assert.Equal(code, msi.ProductCode);
                    Assert.Equal(new Version(1, 3, 9, 0), msi.ParsedVersion);
                    Assert.Equal("HKCU", msi.RegistryHive);
                    Assert.Single(plan.UnresolvedInstallations, i => Same(i, bare));
                    Assert.DoesNotContain(plan.OldInstallations.Concat(plan.UnresolvedInstallations), i => Same(i, other));
                    // DetectedVersion comes from the MSI entry, not the bare one.
                    Assert.Equal("1.3.9", plan.DetectedVersion);
                }
                finally
                {
                    // With false as the second argument, DeleteSubKeyTree does not throw for a key
                    // that was never created.
                    foreach (string key in new[] { code, bare, other }) list.DeleteSubKeyTree(key, false);
                }
            }
        }
    }
}
