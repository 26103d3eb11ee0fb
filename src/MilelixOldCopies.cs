/*
 * Detects when more than one client installation is registered and uninstalls all but one. Fix
 * removes duplicate registry entries from ops.Installed using Same, and keeps the highest version,
 * with a 64-bit registry view winning ties. Only with administrator rights does it run the
 * uninstall commands that ops.Commands returns for the other copies. Success is judged by reading
 * the installations again and checking whether any removed copy is still listed. The uninstallers'
 * exit codes only feed the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaVia
{
    /// <summary>Finds a second, old copy of the client installed beside the current one and removes it.</summary>
    internal static class MilelixOldCopies
    {
        /// <summary>
        /// Keeps the newest copy (on a tie the 64-bit registration) and removes every older one
        /// through its own uninstaller; the registry read afterwards decides the outcome.
        /// </summary>
        internal static ExtraOutcome Fix(IOldCopyOps ops)
        {
            List<MilelixInstallationInfo> copies = Distinct(ops.Installed());
            // No registered copy is reported as Healthy with no message.
            if (copies.Count == 0) return new ExtraOutcome { State = ExtraState.Healthy };
            if (copies.Count == 1)
            {
                return new ExtraOutcome { State = ExtraState.Healthy, Message = "فقط یک نسخهٔ درسان\u200Cدسک روی این رایانه نصب است (" + Describe(copies[0]) + ")." };
            }
            // Sorts by version, highest first, with ties broken by a registry view containing
            // "64". For example, 1.4.2 in a 32-bit view and 1.4.2 in a 64-bit view keeps the
            // 64-bit one.
            List<MilelixInstallationInfo> ordered = copies.OrderByDescending(VersionOf)
                .ThenByDescending(c => (c.RegistryView ?? "").Contains("64")).ToList();
            MilelixInstallationInfo keep = ordered[0];
            List<MilelixInstallationInfo> old = ordered.Skip(1).ToList();
            foreach (MilelixInstallationInfo copy in ordered)
            {
                ops.Log((copy == keep ? "Keep: " : "Old copy: ") + Describe(copy) + " key=" + copy.RegistryKeyName + " view=" + copy.RegistryView + " folder=" + copy.InstallLocation);
            }
            string oldText = string.Join("، ", old.Select(Describe).ToArray());
            // Checked before any uninstaller runs, so without rights nothing changes and both
            // copies are named in the message.
            if (!ops.Administrator)
            {
                return new ExtraOutcome
                {
                    State = ExtraState.Attention,
                    Message = "دو نسخهٔ درسان\u200Cدسک روی این رایانه نصب است (" + Describe(keep) + " و " + oldText + ")؛ برای حذف نسخهٔ قدیمی\u200Cتر ابزار را با دسترسی مدیر اجرا کنید. چیزی تغییر نکرد."
                };
            }
            List<string> notes = new List<string>();
            try
            {
                // A null command list runs nothing. An exception stops the remaining commands and
                // becomes a note.
                foreach (MilelixDeskUpdater.UninstallCommand command in ops.Commands(old) ?? new List<MilelixDeskUpdater.UninstallCommand>())
                {
                    int code = ops.Run(command);
                    ops.Log("Uninstall " + command.Description + ": exit=" + code);
                    // A failing exit code is only noted; the registry read below still decides the
                    // outcome.
                    if (!MilelixDeskUpdater.IsSuccessfulInstallerExitCode(code, false)) notes.Add(command.Description + " (کد " + code + ")");
                }
            }
            catch (Exception e) { notes.Add(e.GetBaseException().Message); }
            List<MilelixInstallationInfo> after = Distinct(ops.Installed());
            // An old copy counts as left when any installation found after the uninstall matches
            // it by Same.
            List<MilelixInstallationInfo> left = old.Where(o => after.Any(a => Same(a, o))).ToList();
            if (left.Count == 0)
            {
                return new ExtraOutcome
                {
                    State = ExtraState.Fixed,
                    Message = "نسخهٔ قدیمی\u200Cتر درسان\u200Cدسک (" + oldText + ") حذف شد و " + Describe(keep) + " نگه داشته شد."
                };
            }
            return new ExtraOutcome
            {
                State = ExtraState.Attention,
                Message = "دو نسخهٔ درسان\u200Cدسک روی این رایانه نصب است و حذف نسخهٔ قدیمی\u200Cتر (" + string.Join("، ", left.Select(Describe).ToArray()) + ") کامل نشد"
                    + (notes.Count > 0 ? " (" + string.Join("؛ ", notes.ToArray()) + ")" : "") + "؛ آن را از «تنظیمات ویندوز ← برنامه\u200Cها» حذف کنید."
            };
        }

        // One entry per product code (or registry key when there is none).
        private static List<MilelixInstallationInfo> Distinct(IEnumerable<MilelixInstallationInfo> copies)
        {
            List<MilelixInstallationInfo> list = new List<MilelixInstallationInfo>();
            foreach (MilelixInstallationInfo copy in copies ?? Enumerable.Empty<MilelixInstallationInfo>())
            {
                // Null entries are skipped, and of two matching entries the first one is kept.
                if (copy != null && !list.Any(c => Same(c, copy))) list.Add(copy);
            }
            return list;
        }

        private static bool Same(MilelixInstallationInfo a, MilelixInstallationInfo b)
        {
            // If either entry has a product code, only the codes are compared. An entry with a
            // code and one without never match.
            if (!string.IsNullOrEmpty(a.ProductCode) || !string.IsNullOrEmpty(b.ProductCode))
                return string.Equals(a.ProductCode, b.ProductCode, StringComparison.OrdinalIgnoreCase);
            return string.Equals(a.RegistryKeyName, b.RegistryKeyName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.RegistryView, b.RegistryView, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.RegistryHive, b.RegistryHive, StringComparison.OrdinalIgnoreCase);
        }

        private static Version VersionOf(MilelixInstallationInfo copy)
        {
            Version v;
            // A null ParsedVersion falls back to the DisplayVersion text. For example, "2.1.0"
            // becomes 2.1.0, while "abc" or a single number such as "5" becomes 0.0 and sorts
            // last.
            return copy.ParsedVersion ?? (Version.TryParse((copy.DisplayVersion ?? "").Trim(), out v) ? v : new Version(0, 0));
        }

        private static string Describe(MilelixInstallationInfo copy)
        {
            // "32" is tested first, so a view text containing both numbers is described as 32-bit.
            string bits = (copy.RegistryView ?? "").Contains("32") ? "۳۲ بیتی" : (copy.RegistryView ?? "").Contains("64") ? "۶۴ بیتی" : null;
            // DisplayText already holds the name and version.
            return (copy.DisplayText ?? ("درسان\u200Cدسک " + copy.DisplayVersion)).Trim()
                + (bits == null ? "" : " " + bits) + (string.IsNullOrEmpty(copy.InstallLocation) ? "" : " در " + copy.InstallLocation);
        }
    }
}
