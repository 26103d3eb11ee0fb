/*
 * Gathers facts about the installed client and the Windows it runs on, then turns them into a
 * verdict on whether to offer the 64-bit build. Describe renders the same facts as a single log
 * line. Gather feeds Decide, and Current chains the two.
 */
using System;

namespace PrilaVia
{
    /// Decides whether a 32-bit installation on 64-bit Windows should be offered the 64-bit build.
    internal static class UnifiedEdition
    {
        /// <summary>
        /// When true the diagnostic scan also reports the edition row.
        /// </summary>
        internal static bool ReportInScan;

        internal static EditionFacts Gather()
        {
            // The log callback discards every detection message, so only the returned state is
            // used.
            var state = UnifiedInstalled.DetectNative(delegate(string ignored) { });
            var facts = new EditionFacts
            {
                Windows64 = Environment.Is64BitOperatingSystem,
                Installed = state.Installed,
                Version = state.Version,
                Executable = state.Executable,
                Executable64 = UnifiedUpdate.ExecutableIs64(state.Executable),
                ServerOs = UnifiedUpdate.ServerOs()
            };
            // MultiUser stays false when nothing is installed, because the && skips the registry
            // read in that case.
            facts.MultiUser = facts.Installed && UnifiedSiteUpdate.MultiUserFromRegistry(UnifiedSiteUpdate.ReadMultiUserValue(), facts.ServerOs);
            return facts;
        }

        internal static string Describe(EditionFacts facts)
        {
            // Example: 64-bit Windows with an installed 32-bit exe gives "windows=64-bit;
            // installed=True <version>; exe=<path> (32-bit); multiUser=...". A null Executable64
            // prints "unknown".
            return "windows=" + (facts.Windows64 ? "64-bit" : "32-bit") + "; installed=" + facts.Installed + " " + (facts.Version ?? "-")
                + "; exe=" + (facts.Executable ?? "-") + " (" + (facts.Executable64 == null ? "unknown" : facts.Executable64.Value ? "64-bit" : "32-bit")
                + "); multiUser=" + facts.MultiUser + "; serverOs=" + facts.ServerOs;
        }

        internal static EditionVerdict Decide(EditionFacts facts)
        {
            // Executable64 is a nullable bool. Comparing it with false makes an unread program
            // file (null) count as not 32-bit, so it is never offered the switch.
            var verdict = new EditionVerdict { Is32 = facts.Installed && facts.Executable64 == false };
            // The switch is offered only for an installed 32-bit exe on 64-bit Windows that is not
            // the multi-user edition.
            verdict.Offer = verdict.Is32 && facts.Windows64 && !facts.MultiUser;
            var version = string.IsNullOrEmpty(facts.Version) ? "" : " (" + facts.Version + ")";
            // The branches test the conditions in the same order that Offer combines them. The
            // final else is therefore reached exactly when Offer is true.
            if (!facts.Installed)
                verdict.Message = "آوند\u200Cدسک روی این رایانه نصب نیست.";
            else if (facts.Executable64 == null)
                verdict.Message = "فایل برنامهٔ آوند\u200Cدسک" + version + " پیدا یا خوانده نشد؛ ۳۲ یا ۶۴ بیتی بودن آن معلوم نیست.";
            else if (!verdict.Is32)
                verdict.Message = "نسخهٔ ۶۴ بیتی آوند\u200Cدسک" + version + " نصب است.";
            else if (!facts.Windows64)
                verdict.Message = "ویندوز ۳۲ بیتی است و نسخهٔ ۳۲ بیتی آوند\u200Cدسک" + version + " برای آن درست است.";
            else if (facts.MultiUser)
                verdict.Message = "نسخهٔ چندکاربرهٔ آوند\u200Cدسک" + version + " ۳۲ بیتی است؛ جابه\u200Cجایی آن به ۶۴ بیتی از این ابزار انجام نمی\u200Cشود. با پشتیبانی آوند هماهنگ کنید.";
            else
                verdict.Message = "آوند\u200Cدسکِ نصب\u200Cشده" + version + " ۳۲ بیتی است، ولی ویندوز ۶۴ بیتی است؛ نسخهٔ ۶۴ بیتی با همین ویندوز سازگارتر و پایدارتر است.";
            return verdict;
        }

        /// <summary>
        /// Gather then Decide.
        /// </summary>
        internal static EditionVerdict Current()
        {
            return Decide(Gather());
        }
    }
}
