using System;

namespace PrilaVia
{
    /// <summary>
    /// Transport mode of the tool's own HTTP traffic: direct (the Windows proxy is ignored) or
    /// through the Windows proxy settings. Chosen by the window's box or the command line.
    /// </summary>
    internal static class UnifiedDirect
    {
        internal const string DirectFlag = "--direct";
        internal const string SystemFlag = "--no-direct";

        /// <summary>True while the tool's own requests bypass the Windows proxy.</summary>
        internal static volatile bool Enabled;

        /// <summary>True once a mode was chosen through Set; until then nothing is reported.</summary>
        internal static volatile bool Configured;

        /// <summary>
        /// Reads the mode back from the arguments Argument writes. Direct is the default, so only
        /// "--no-direct" turns it off; when both flags appear, the last one wins. Exact,
        /// case-sensitive matches, like the other action flags.
        /// </summary>
        internal static bool FromArguments(string[] args)
        {
            var direct = true;
            if (args == null) return direct;
            foreach (var arg in args)
            {
                if (arg == DirectFlag) direct = true;
                else if (arg == SystemFlag) direct = false;
            }
            return direct;
        }

        internal static void Set(bool direct)
        {
            Enabled = direct;
            Configured = true;
        }

        /// <summary>The flag that carries the mode to a relaunched copy.</summary>
        internal static string Argument(bool direct)
        {
            return direct ? DirectFlag : SystemFlag;
        }

        /// <summary>One Persian line naming the current mode, for the results and the run log.</summary>
        internal static string Describe()
        {
            return Enabled
                ? "اتصال مستقیم به اینترنت، بدون پروکسی (تنظیمات پروکسی ویندوز برای ارتباط خودِ ابزار نادیده گرفته می\u200Cشود)."
                : "ارتباط خودِ ابزار از تنظیمات پروکسی ویندوز پیروی می\u200Cکند.";
        }

        /// <summary>
        /// Sets the installed app's own direct-internet option to match this mode. direct null
        /// means the current Enabled value.
        /// </summary>
        internal static void ApplyAppOption(string executable, Action<string> log, bool? direct)
        {
            MilelixInAppService.WriteOption(executable, MilelixWrongCard.Option, (direct ?? Enabled) ? "Y" : "N", log);
        }
    }
}
