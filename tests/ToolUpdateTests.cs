/*
 * Drives UnifiedToolUpdate.RunAsync with recording delegates in place of the window and a swapped
 * static Lookup in place of the release source. The calls are turned into a pipe-joined step
 * string that each case compares exactly. Lookup is process-wide state, so each test saves it and
 * restores it in finally. Other tests cover the closed-window and skip-reason exits, how the site
 * probe treats HTTP statuses, and which starts SkipFor refuses.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace PrilaVia.Tests
{
    public class ToolUpdateTests
    {
        // What RunAsync did, step by step, with the delegates the window would hand it.
        private static async Task<string> Run(string published, bool answer, bool downloadFails = false)
        {
            var steps = new List<string>();
            var log = new List<string>();
            int busyCalls = 0;
            Func<ToolRelease> saved = UnifiedToolUpdate.Lookup;
            // A null published version makes Lookup report no release. Otherwise the release file
            // name embeds the version, and that name shows up in the expected start path.
            UnifiedToolUpdate.Lookup = () => published == null ? null
                : new ToolRelease { Version = published, Url = "https://cdn.dorsandesk.ir/storage/uploads/prilavia-" + published + ".exe", FileName = "prilavia-" + published + ".exe" };
            try
            {
                // Busy answers true only on the first call (busyCalls goes from 0 to 1) and false
                // after that. Gone always reports an open window. Download throws when
                // downloadFails is set.
                await new UnifiedToolUpdate
                {
                    Busy = () => busyCalls++ == 0,
                    Gone = () => false,
                    Ask = r => { steps.Add("ask " + r.Version); return answer; },
                    Download = r => { steps.Add("download"); if (downloadFails) throw new InvalidOperationException("bad signer"); return "/tmp/new/" + r.FileName; },
                    SetBusy = b => steps.Add(b ? "busy" : "free"),
                    Failed = m => steps.Add("failed " + m),
                    StartAndClose = p => steps.Add("start " + p),
                    Log = log.Add
                }.RunAsync();
            }
            finally { UnifiedToolUpdate.Lookup = saved; }
            // RunAsync must log something in every case, including the ones that record no steps.
            Assert.NotEmpty(log);
            return string.Join("|", steps);
        }

        [Theory]
        [InlineData("3.7.0", true, false, "ask 3.7.0|busy|download|free|start /tmp/new/prilavia-3.7.0.exe")]
        [InlineData("3.6.10", false, false, "ask 3.6.10")]
        [InlineData("3.7.0", true, true, "ask 3.7.0|busy|download|free|failed bad signer")]
        [InlineData("3.6.8.0", true, false, "")]
        [InlineData(null, true, false, "")]
        public async Task NewerReleaseIsAskedDownloadedAndStartedOthersAreLeft(string published, bool answer, bool fails, string expected)
        {
            Assert.Equal(expected, await Run(published, answer, fails));
        }

        [Fact]
        public async Task ClosedWindowIsNeverAskedAndSkipReasonStopsBeforeLookup()
        {
            var steps = new List<string>();
            Func<ToolRelease> saved = UnifiedToolUpdate.Lookup;
            UnifiedToolUpdate.Lookup = () => { steps.Add("lookup"); return new ToolRelease { Version = "9.0", Url = "u", FileName = "f" }; };
            try
            {
                // Gone reports a closed window, so Ask must not be called even though a newer
                // release is available.
                await new UnifiedToolUpdate { Busy = () => true, Gone = () => true, Ask = r => { steps.Add("ask"); return true; }, Log = steps.Add }.RunAsync();
                Assert.DoesNotContain("ask", steps);
                steps.Clear();
                // A preset SkipReason produces exactly one log line and no lookup entry, so the
                // skip is decided before Lookup runs.
                await new UnifiedToolUpdate { SkipReason = "non-interactive session", Log = steps.Add }.RunAsync();
                Assert.Equal(new[] { "Tool update: skipped; non-interactive session" }, steps);
            }
            finally { UnifiedToolUpdate.Lookup = saved; }
        }

        [Fact]
        public void SiteWithoutAToolReleaseGivesNoneAndAnyOtherNonRedirectThrows()
        {
            // Find returns null for a 404 (no release) and throws IOException for a 200, which is
            // not a redirect.
            Assert.Null(ToolUpdater.Find(link => new InstallerHttpResponse { Status = 404 }));
            Assert.Throws<System.IO.IOException>(() => ToolUpdater.Find(link => new InstallerHttpResponse { Status = 200 }));
        }

        /// <summary>
        /// --no-dns in an interactive session is the only row here that returns null. A
        /// non-interactive session, the elevated helper, an elevated relaunch and --run each give
        /// their own reason.
        /// </summary>
        [Theory]
        [InlineData(new[] { "--no-dns" }, true, null)]
        [InlineData(new string[0], false, "non-interactive session")]
        [InlineData(new[] { "--finish-service-elevated" }, true, "elevated service helper (--finish-service-elevated)")]
        [InlineData(new[] { "--run", "--data-user-sid=S-1-5-21-1" }, true, "elevated relaunch (--data-user-sid)")]
        [InlineData(new[] { "--run" }, false, "automatic action on the command line (--run)")]
        public void SkipForNamesWhyAStartMustNotUpdate(string[] args, bool interactive, string reason)
        {
            Assert.Equal(reason, UnifiedToolUpdate.SkipFor(args, interactive));
        }
    }
}
