/*
 * Decides which rescue steps to run, and builds their Persian messages, for the case where an old
 * version was removed but the new install failed. Plan turns three flags into an ordered step
 * list. The other-architecture step comes first, then the previous-package step, and the list is
 * empty unless the old version is gone. OtherArchitectureValid, OtherArchitectureVersionOk and
 * PreviousAcceptable supply the checks behind those flags. RescueAttempt records how each step
 * went, and AttemptLine and the other string builders turn the outcomes into report text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaVia
{
    /// <summary>
    /// Outcome of one rescue step: when Ran is false, AttemptLine shows only Reason; otherwise it
    /// shows Version, Code and LogPath from the msiexec run.
    /// </summary>
    internal sealed class RescueAttempt
    {
        internal RescueStep Step;
        internal bool Ran;
        internal bool Success;
        internal bool RestartRequired;
        /// <summary>
        /// Starts at -1, so an attempt whose exit code was never assigned prints -1 in AttemptLine.
        /// </summary>
        internal int Code = -1;
        internal string Version;
        internal string LogPath;
        internal string Reason;
        internal string Source;
        internal string Folder;
    }

    /// <summary>
    /// Candidate package for reinstalling the previous version; PreviousAcceptable only accepts a
    /// source string equal to SourceWindowsCache or SourceToolCache.
    /// </summary>
    internal sealed class PreviousPackage
    {
        internal string Path;
        internal string Source;
        internal Version Version;
    }

    // منطقِ تصمیم و پیام‌های نجات نصب پس از حذف نسخهٔ قبلی.
    internal static class MilelixInstallRescue
    {
        internal const string RemovedNotInstalled =
            "برنامهٔ قبلی حذف شد و نسخهٔ جدید نصب نشد؛ همین فایل گزارش را برای پشتیبانی بفرستید";
        internal const string StageKeepPrevious =
            "نگه‌داشتن فایل نصب نسخهٔ قبلی";
        /// <summary>
        /// These two labels are matched by string equality in PreviousAcceptable and also appear in
        /// PreviousReinstalled text, so editing one changes both.
        /// </summary>
        internal const string SourceToolCache = "پوشهٔ فایل‌های نصب همین ابزار";
        internal const string SourceWindowsCache = "حافظهٔ Windows Installer";

        // فقط برای بستهٔ MSI x64 تک‌کاربره روی ویندوز ۶۴ بیتی ۷ تا ۸٫۱ (نسخه‌های ۶٫۱ تا ۶٫۳).
        internal static bool OtherArchitectureValid(bool os64, Version os, bool packageX64,
            bool exePackage, bool multiUser)
        {
            // Windows 8.1 reports 6.3 and passes, 10.0 fails on Major, and a null os returns false
            // before Major is read.
            return os64 && packageX64 && !exePackage && !multiUser && os != null
                && os.Major == 6 && os.Minor >= 1 && os.Minor <= 3;
        }

        /// <summary>
        /// Example: oldGone true with both flags true gives [OtherArchitecture, Previous]; oldGone
        /// false gives an empty list whatever the other flags say.
        /// </summary>
        internal static List<RescueStep> Plan(bool oldGone, bool otherArchitectureValid,
            bool previousAvailable)
        {
            List<RescueStep> steps = new List<RescueStep>();
            if (!oldGone)
            {
                return steps;
            }
            if (otherArchitectureValid)
            {
                steps.Add(RescueStep.OtherArchitecture);
            }
            if (previousAvailable)
            {
                steps.Add(RescueStep.Previous);
            }
            return steps;
        }

        // نسخهٔ بسته باید دقیقاً نسخهٔ خواسته‌شده و ProductCode یکسان باشد؛ بستهٔ پوشهٔ
        // همین ابزار امضای معتبر هم لازم دارد.
        internal static bool PreviousAcceptable(Version wanted, Version package, string source,
            bool signerValid, bool productCodeMatches)
        {
            if (wanted == null || package == null || !wanted.Equals(package)
                || !productCodeMatches)
            {
                return false;
            }
            // A Windows Installer cache package needs no signer check; a tool-cache package needs
            // signerValid, and any other source returns false.
            if (source == SourceWindowsCache)
            {
                return true;
            }
            return source == SourceToolCache && signerValid;
        }

        internal static bool OtherArchitectureVersionOk(Version site, IEnumerable<Version> removed)
        {
            // Null entries in removed are skipped, an empty sequence yields true, and removed
            // itself must not be null; every removed version, after MilelixUpgradeFirst.Three,
            // must compare at or below the site version.
            return site != null && removed.Where(v => v != null)
                .All(v => MilelixUpgradeFirst.Three(v).CompareTo(MilelixUpgradeFirst.Three(site)) <= 0);
        }

        internal static string Notice(string error)
        {
            return RemovedNotInstalled + ". خطای نصب: " + error;
        }

        internal static string RolledBack(string previous, string error, bool upgradeFirst)
        {
            // An empty or null previous drops the parenthesised name, and upgradeFirst adds the
            // clause saying Windows Installer rolled everything back.
            return "نسخهٔ جدید نصب نشد (" + error + ")، ولی "
                + (upgradeFirst ? "Windows Installer همه\u200Cچیز را برگرداند و " : "")
                + "درسان‌دسکِ قبلی" + (string.IsNullOrEmpty(previous) ? "" : " (" + previous + ")")
                + " روی این رایانه باقی ماند و سرویس آن دوباره بررسی و اجرا شد.";
        }

        internal static string OtherArchitectureInstalled(string version, string error)
        {
            return "نسخهٔ ۶۴ بیتی نصب نشد (" + error + ")؛ برای اینکه رایانه بدون درسان‌دسک نماند، "
                + "نسخهٔ ۳۲ بیتیِ " + version + " از سایت درسان (با امضای دیجیتال تأییدشده) نصب شد.";
        }

        internal static string PreviousReinstalled(string version, string source, string error)
        {
            return "نسخهٔ جدید نصب نشد (" + error + ")؛ برای اینکه رایانه بدون درسان‌دسک نماند، "
                + "نسخهٔ قبلی " + version + " از " + source + " دوباره نصب شد. "
                + "همین فایل گزارش را برای پشتیبانی بفرستید.";
        }

        internal static string AttemptLine(RescueAttempt attempt)
        {
            // Any step other than OtherArchitecture is worded as reinstalling the previous
            // version.
            string what = attempt.Step == RescueStep.OtherArchitecture ? "نصب نسخهٔ ۳۲ بیتی"
                : "نصب دوبارهٔ نسخهٔ قبلی";
            if (!attempt.Ran)
            {
                // A null Reason falls back to a fixed placeholder word instead of printing
                // nothing.
                return what + " انجام نشد: " + (attempt.Reason ?? "نامشخص");
            }
            return what + (attempt.Version == null ? "" : " (" + attempt.Version + ")")
                + " هم ناموفق بود: کد خروج msiexec " + attempt.Code
                + (attempt.LogPath == null ? "" : "؛ گزارش: " + attempt.LogPath);
        }
    }
}
