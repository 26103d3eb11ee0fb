/*
 * Tests the installed-program update path against a loopback HTTP server used as the version API.
 * Api points UnifiedUpdate.Endpoint at that server, switches UnifiedDirect on, keeps the last
 * request body and restores both statics on Dispose. Ops plays the machine side of UnifiedFlow
 * with 1.4.2 installed, and its Check calls the real UnifiedUpdate.Check, so the flow tests cover
 * request building, response parsing and version comparison together. Further tests cover clock
 * skew, rejected answers, version parsing, site discovery through a redirect, and reading the
 * installed copy from a registry uninstall entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PrilaVia.Tests
{
    public class VersionTests
    {
        /// <summary>
        /// The only download host that site redirects may point to. Tests that accept site packages
        /// register it with ResetCdn and clear it in finally.
        /// </summary>
        const string Cdn = "cdn.dorsandesk.ir";

        /// A loopback version API; keeps the last request body.
        sealed class Api : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// The endpoint and direct flag that were in force before the server started. Dispose
            /// puts them back so that later tests see the original statics.
            /// </summary>
            readonly string saved = UnifiedUpdate.Endpoint;
            readonly bool direct = UnifiedDirect.Enabled;
            /// <summary>
            /// Body of the most recent request, written by the server thread and read by the tests
            /// after the flow returns.
            /// </summary>
            internal string Received;

            internal Api(Func<Tuple<int, string>> answer)
            {
                // Binding to port 0 makes the OS pick a free port. The port is read back and
                // released so that HttpListener can take it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                UnifiedUpdate.Endpoint = "http://127.0.0.1:" + port + "/api/version";
                UnifiedDirect.Enabled = true;
                new Thread(() =>
                {
                    try
                    {
                        // Serves one request at a time: it reads the whole body into Received,
                        // then calls answer again for every request, so a test can change the
                        // reply between calls. When Dispose stops the listener, GetContext throws,
                        // and the empty catch lets the background thread end.
                        while (true)
                        {
                            var context = listener.GetContext();
                            using (var reader = new StreamReader(context.Request.InputStream)) Received = reader.ReadToEnd();
                            var reply = answer();
                            var bytes = Encoding.UTF8.GetBytes(reply.Item2);
                            context.Response.StatusCode = reply.Item1;
                            context.Response.ContentType = "application/json";
                            context.Response.ContentLength64 = bytes.Length;
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// server_time_unix is now plus clockShift. For example, a shift of -3600 puts the
            /// server an hour behind, so the local clock reads about 3600 s ahead.
            /// </summary>
            internal static string Json(string version, bool force, long clockShift = 0)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + clockShift;
                return "{\"version\":\"" + version + "\",\"url\":\"https://dorsandesk.ir/download/dorsandesk-windows-x86_64.msi\",\"is_force\":"
                    + (force ? "true" : "false") + ",\"server_time\":\"x\",\"server_time_unix\":" + now + "}";
            }

            public void Dispose()
            {
                listener.Stop();
                UnifiedUpdate.Endpoint = saved;
                UnifiedDirect.Enabled = direct;
            }
        }

        static InstallerHttpResponse Redirect(int status, string location)
        {
            return new InstallerHttpResponse { Status = status, Location = location };
        }

        /// A run on a machine with 1.4.2 installed; Check goes through UnifiedUpdate.Check.
        sealed class Ops : IUnifiedOperations, IUnifiedSiteSource
        {
            /// <summary>
            /// Install overwrites this value, so checks that come later send the newly installed
            /// version.
            /// </summary>
            internal string Installed = "1.4.2";
            internal string SiteFile;
            /// <summary>
            /// Every response handed to Install or Install64, in call order. The tests read its
            /// version, url and FromSite from this list.
            /// </summary>
            internal readonly List<UnifiedVersionResponse> Installs = new List<UnifiedVersionResponse>();
            internal readonly List<string> Rows = new List<string>();
            /// <summary>
            /// Counts RepairTime calls, so the skew test can require exactly one clock repair.
            /// </summary>
            internal int ClockRepairs;

            public void Report(string stage, string status, string detail) { Rows.Add(stage + "|" + status + "|" + detail); }
            static MaintenanceResult Fine() { return new MaintenanceResult { Success = true, Message = "-" }; }
            public MaintenanceResult PrepareClock() { return Fine(); }
            public MaintenanceResult ConfigureDns() { return Fine(); }
            InstalledState IUnifiedOperations.Installed() { return new InstalledState { Installed = true, Version = Installed }; }
            public InstallChoice ConfirmInstall(bool installed) { return InstallChoice.Install; }
            public string UnconfirmedInstall() { return null; }
            public void RememberUnconfirmedInstall(string version) { }
            public UnifiedVersionResponse Check(string version) { return UnifiedUpdate.Check(UnifiedUpdate.Request(version, "10.0.19045", true)); }
            public UnifiedVersionResponse Check64(string version) { return UnifiedUpdate.Check(UnifiedUpdate.Request(version, "10.0.19045", true)); }
            public void WaitRetry() { }
            public MaintenanceResult RepairTime() { ClockRepairs++; return Fine(); }
            public MilelixUpdateResult Install(string current, UnifiedVersionResponse response)
            {
                Installs.Add(response);
                Installed = response.version;
                return new MilelixUpdateResult { Success = true, InstallStarted = true };
            }
            public MilelixUpdateResult Install64(string current, UnifiedVersionResponse response) { return Install(current, response); }
            /// <summary>
            /// The answer changes after the first Install, so SwitchTo64's confirmation picks up
            /// the 64-bit message that the test looks for in result.Repairs.
            /// </summary>
            public EditionVerdict Edition()
            {
                // 32-bit on 64-bit Windows until something is installed.
                var before = Installs.Count == 0;
                return new EditionVerdict { Is32 = before, Offer = before, Message = before ? "32-bit" : "64-bit now" };
            }
            public bool ServerOs() { return false; }
            public MaintenanceResult FixFirewall() { return Fine(); }
            public MaintenanceResult CleanLeftovers() { return Fine(); }
            public WrongCardOutcome FixWrongCard() { return null; }
            public MilelixFinishOutcome Finish() { return new MilelixFinishOutcome { Installed = true, Summary = "-" }; }
            public DiagnosticRun Scan() { throw new InvalidOperationException("no scan here"); }
            public SiteRelease SiteLatest()
            {
                // When a site file is set, every probed link gets a 302 to that file on the CDN
                // host. When it is null, the site offers nothing.
                return SiteFile == null ? null : UnifiedSiteUpdate.Discover(link => Redirect(302, "https://" + Cdn + "/storage/uploads/" + SiteFile), true, false);
            }
        }

        /// <summary>
        /// Each row gives the server's offer and force flag, an optional site file, the version
        /// that must be installed, and part of one reported row. A same 1.4.2 installs nothing, an
        /// older 1.3.0 reports the ServerOlderStage, and a same-version answer next to a site 1.6.0
        /// file installs from the site.
        /// </summary>
        [Theory]
        [InlineData("1.5.0", false, null, "1.5.0", "نصب نسخه 1.5.0 تأیید شد.")]
        [InlineData("1.5.0", true, null, "1.5.0", "نسخه 1.5.0 • الزامی")]
        [InlineData("1.4.2", false, null, null, "یکسان است.")]
        [InlineData("1.3.0", false, null, null, UnifiedFlow.ServerOlderStage + "|")]
        [InlineData("1.4.2", false, "dorsandesk-1.6.0-x86_64.msi", "1.6.0", "• از سایت آوند")]
        public void VersionStageFollowsTheServerAnswer(string offered, bool force, string siteFile, string installs, string row)
        {
            MilelixDownloadPolicy.ResetCdn(Cdn);
            try
            {
                var ops = new Ops { SiteFile = siteFile };
                UnifiedOutcome result;
                using (var api = new Api(() => Tuple.Create(200, Api.Json(offered, force))))
                {
                    result = UnifiedFlow.Run(ops, true);
                    // The request body must carry the installed 1.4.2 and the x86_64 arch.
                    Assert.Contains("\"version\":\"1.4.2\"", api.Received);
                    Assert.Contains("\"arch\":\"x86_64\"", api.Received);
                }
                Assert.Contains(ops.Rows, r => r.Contains(row));
                // At most one install may happen. "-" marks none, so a missing install and the
                // null expected value compare equal.
                Assert.Equal(installs ?? "-", ops.Installs.Select(i => i.version).SingleOrDefault() ?? "-");
                if (siteFile != null)
                {
                    Assert.True(ops.Installs[0].FromSite);
                    Assert.Equal("https://" + Cdn + "/storage/uploads/" + siteFile, ops.Installs[0].url);
                }
                // When something is installed, AvailableVersion is that version (for example the
                // site's 1.6.0 over the offered 1.4.2). Otherwise it is the server's offer.
                Assert.Equal(installs ?? offered, result.AvailableVersion);
                Assert.Null(result.Error);
            }
            finally { MilelixDownloadPolicy.ResetCdn(null); }
        }

        [Fact]
        public void SwitchTo64AsksForThe64BitPackageInstallsItAndConfirmsTheEdition()
        {
            var ops = new Ops();
            UnifiedOutcome result;
            using (var api = new Api(() => Tuple.Create(200, Api.Json("1.4.2", false))))
            {
                result = UnifiedFlow.SwitchTo64(ops);
                // The request sends 0.0.0 instead of the installed version, and the server's
                // package url is installed even though it matches the installed 1.4.2.
                Assert.Contains("\"version\":\"0.0.0\"", api.Received);
                Assert.Contains("\"arch\":\"x86_64\"", api.Received);
            }
            Assert.Null(result.Error);
            Assert.True(result.Completed);
            Assert.Equal("https://dorsandesk.ir/download/dorsandesk-windows-x86_64.msi", ops.Installs.Single().url);
            Assert.Contains(result.Repairs, r => r.Contains("64-bit now"));
        }

        [Fact]
        public void SkewedServerClockRepairsTheClockOnceThenWarns()
        {
            var ops = new Ops();
            UnifiedOutcome result;
            // The Api lambda captures shift, so setting it to 0 later makes the following answers
            // carry the current server time.
            var shift = -3600;
            using (new Api(() => Tuple.Create(200, Api.Json("1.5.0", false, shift))))
            {
                // A -3600 shift gives an offset of about +3600 s. The range leaves room for
                // seconds that pass between the reply and the check.
                var skew = Assert.Throws<UnifiedClockSkewException>(() => ops.Check("1.4.2"));
                Assert.InRange(skew.OffsetSeconds, 3500, 3700);
                // The scan's clock check reads the offset the version check recorded.
                Assert.Equal(TimeVerificationState.OffsetTooLarge, UnifiedClock.Verify().State);
                // The flow meets the same skew, calls RepairTime once, installs nothing, and
                // records a warning about the offset.
                result = UnifiedFlow.Run(ops, true);
                shift = 0;
                // A check against a correct server clock records a near-zero offset, after which
                // Verify reports Verified.
                ops.Check("1.4.2");
                Assert.Equal(TimeVerificationState.Verified, UnifiedClock.Verify().State);
            }
            Assert.Equal(1, ops.ClockRepairs);
            Assert.Empty(ops.Installs);
            Assert.Contains(result.Warnings, w => w.Contains("60 دقیقه جلوتر از زمان سرور"));
        }

        /// <summary>
        /// Malformed JSON, a missing or non-numeric version, and a 404 count as bad data that
        /// IsTransient rejects. A 503 surfaces as a WebException and is transient.
        /// </summary>
        [Theory]
        [InlineData(200, "not json", typeof(InvalidDataException))]
        [InlineData(200, "{\"url\":\"https://dorsandesk.ir/download/a.msi\"}", typeof(InvalidDataException))]
        [InlineData(200, "{\"version\":\"latest\"}", typeof(InvalidDataException))]
        [InlineData(404, "{\"error\":\"none\"}", typeof(InvalidDataException))]
        [InlineData(503, "{}", typeof(WebException))]
        public void RejectedAnswersAreInvalidDataAndGatewayErrorsStayNetworkFaults(int status, string body, Type expected)
        {
            using (new Api(() => Tuple.Create(status, body)))
            {
                // The error is recorded rather than thrown, so both its exact type and its
                // transience can be checked.
                var error = Record.Exception(() => UnifiedUpdate.Check(UnifiedUpdate.Request(null, "10.0", false)));
                Assert.IsType(expected, error);
                Assert.Equal(expected == typeof(WebException), UnifiedUpdate.IsTransient(error));
            }
        }

        /// <summary>
        /// Versions compare part by part as numbers, so 1.4.10 is newer than 1.4.9. An unparseable
        /// current version such as "unknown" lets any offer count as newer.
        /// </summary>
        [Theory]
        [InlineData("1.4.10", "1.4.9", false)]
        [InlineData("unknown", "0.1", true)]
        public void VersionsCompareByNumbers(string current, string offered, bool newer)
        {
            // is_force makes an install required; it never replays a build that is not newer.
            Assert.Equal(newer, UnifiedUpdate.NeedsUpdate(current, new UnifiedVersionResponse { version = offered, is_force = true }));
        }

        [Fact]
        public void VersionTextIsParsedOrRefused()
        {
            // Parsing trims spaces, drops a leading v and anything after a hyphen, and fills in
            // the missing parts as 0. Text without a number, or with a part too big for Int32, is
            // refused.
            Assert.Equal(new Version(1, 4, 2, 0), UnifiedUpdate.ParseVersion(" v1.4.2-beta "));
            foreach (var bad in new[] { "abc", "99999999999.1" })
                Assert.Throws<InvalidDataException>(() => UnifiedUpdate.ParseVersion(bad));
            // The guard refuses an offer equal to the recorded version (1.5.0 and 1.5 are equal),
            // allows a higher one, and allows any offer when the recorded version is null.
            Assert.False(UnifiedReinstallGuard.Allows("1.5.0", "1.5"));
            Assert.True(UnifiedReinstallGuard.Allows("1.5.0", "1.5.1"));
            Assert.True(UnifiedReinstallGuard.Allows(null, "1.5.0"));
        }

        [Fact]
        public void SiteReleaseIsReadFromTheRedirectToTheKnownDownloadHost()
        {
            MilelixDownloadPolicy.ResetCdn(Cdn);
            try
            {
                var asked = new List<string>();
                Func<InstallerHttpResponse, Func<string, InstallerHttpResponse>> open = r => link => { asked.Add(link); return r; };
                var release = UnifiedSiteUpdate.Discover(open(Redirect(302, "https://" + Cdn + "/storage/uploads/dorsandesk-1.6.12-x86_64-server.msi")), true, true);
                // With both flags true, the single probe goes to the server x86_64 download link.
                // The version 1.6.12 and the url come from the redirected file name.
                Assert.Equal("https://dorsandesk.ir/download/dorsandesk-windows-x86_64-server.msi", asked.Single());
                Assert.Equal("1.6.12", release.Version);
                Assert.Equal("https://" + Cdn + "/storage/uploads/dorsandesk-1.6.12-x86_64-server.msi", release.Url);
                // A 404 means there is no site release. With the first flag false, Discover
                // returns null without probing, which is why only two links were asked.
                Assert.Null(UnifiedSiteUpdate.Discover(open(Redirect(404, null)), true, false));
                Assert.Null(UnifiedSiteUpdate.Discover(open(null), false, true));
                Assert.Equal(2, asked.Count);
                // A redirect to another host, a plain-http redirect, a file name without a numeric
                // version, and a non-redirect 200 are each refused as invalid data.
                foreach (var refused in new[] {
                    Redirect(302, "https://cdn.other.example/storage/uploads/dorsandesk-1.6.0-x86_64.msi"),
                    Redirect(302, "http://" + Cdn + "/storage/uploads/dorsandesk-1.6.0-x86_64.msi"),
                    Redirect(302, "https://" + Cdn + "/storage/uploads/dorsandesk-latest-x86_64.msi"),
                    Redirect(200, null) })
                    Assert.Throws<InvalidDataException>(() => UnifiedSiteUpdate.Discover(open(refused), true, false));
                // A site package installs only with a valid signature of the expected signer.
                Assert.Null(UnifiedSiteUpdate.SignerProblem(new MilelixPackageInfo { SignatureStatus = MilelixPackageInfo.Valid, Signer = UnifiedSiteUpdate.Signer }, true));
                // An invalid signature status, or a valid signature from a different signer, each
                // yields a problem text.
                Assert.NotNull(UnifiedSiteUpdate.SignerProblem(new MilelixPackageInfo { SignatureStatus = "Invalid (0x80096010)", Signer = UnifiedSiteUpdate.Signer }, true));
                Assert.NotNull(UnifiedSiteUpdate.SignerProblem(new MilelixPackageInfo { SignatureStatus = MilelixPackageInfo.Valid, Signer = "Someone Else" }, true));
            }
            finally { MilelixDownloadPolicy.ResetCdn(null); }
        }

        [Fact]
        public void InstalledCopyIsReadFromItsUninstallEntryAndA32BitBuildIsOfferedThe64BitOne()
        {
            var folder = Path.Combine(Path.GetTempPath(), "prilavia-installed-" + Guid.NewGuid().ToString("N"));
            // A unique subkey under the current user's uninstall key keeps this entry apart from
            // real ones. finally deletes the subkey and the folder.
            var keyPath = UnifiedInstalled.UninstallKey + @"\PrilaViaTest-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(folder);
            try
            {
                // A minimal PE header for an i386 image.
                var image = new byte[0x100];
                image[0] = (byte)'M'; image[1] = (byte)'Z'; image[0x3C] = 0x80;
                image[0x80] = (byte)'P'; image[0x81] = (byte)'E'; image[0x84] = 0x4C; image[0x85] = 0x01;
                var exe = Path.Combine(folder, UnifiedInstalled.ExecutableName);
                File.WriteAllBytes(exe, image);
                using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    key.SetValue("DisplayName", "MilelixDesk");
                    key.SetValue("DisplayVersion", "1.4.2");
                    key.SetValue("InstallLocation", folder);
                }
                var lines = new List<string>();
                // DetectNative picks up this entry, taking the version from DisplayVersion and the
                // executable path from InstallLocation plus ExecutableName.
                var state = UnifiedInstalled.DetectNative(lines.Add);
                Assert.Equal("1.4.2", state.Version);
                Assert.Equal(exe, state.Executable);
                Assert.Null(state.Broken);
                var facts = UnifiedEdition.Gather();
                // The i386 header makes the executable read as 32-bit, so whether the 64-bit build
                // is offered should follow only whether the OS is 64-bit.
                Assert.False(facts.Executable64);
                var verdict = UnifiedEdition.Decide(facts);
                Assert.Equal(Environment.Is64BitOperatingSystem, verdict.Offer);
                // Even with 64-bit Windows, a multi-user machine withdraws the offer.
                facts.Windows64 = true;
                facts.MultiUser = true;
                Assert.False(UnifiedEdition.Decide(facts).Offer);

                // Once the executable is gone, the entry still counts as installed but is reported
                // broken under its display name, with no executable path.
                File.Delete(exe);
                state = UnifiedInstalled.DetectNative(lines.Add);
                Assert.True(state.Installed);
                Assert.Equal("MilelixDesk", state.Broken);
                Assert.Null(state.Executable);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
                Directory.Delete(folder, true);
            }
        }
    }
}
