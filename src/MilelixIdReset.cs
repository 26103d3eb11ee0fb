/*
 * Builds the texts and dialog models for resetting this machine's stored identifier after a cloned
 * Windows install, and carries out the file steps of that reset. CloneHint derives candidate IDs
 * from live network card addresses through MilelixCloneMac.IdFor and from a CloneMacState, and
 * speaks up only when the stored ID matches none of them. The dialog builders read that same
 * CloneMacState, or a CloneMacFix, and fill a MilelixDialogModel with title, tone, summary and
 * facts. The disk and polling helpers take their logging, reading and sleeping from the caller, so
 * they hold no state of their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaVia
{
    internal static class MilelixIdReset
    {
        internal const string MenuText = "تغییر شناسه (برای رایانهٔ کپی‌شده)";
        internal const string MenuPath = "«ابزارها ← تغییر شناسه (برای رایانهٔ کپی‌شده)»";
        internal const string Argument = "--reset-id";
        internal const string Stage = "تغییر شناسه";
        internal const string LoginNotice =
            "اگر این رایانه به حساب وارد شده بود، یک بار خارج و دوباره وارد شوید.";
        internal const string HintStage = "شناسهٔ ذخیره‌شده و کارت شبکه";
        /// <summary>
        /// CloneHint's finding opens with this same sentence written out inline, so a wording
        /// change here must also be made there.
        /// </summary>
        internal const string HintText =
            "شناسهٔ ذخیره‌شده با کارت شبکهٔ این رایانه نمی‌خواند. اگر ویندوز این رایانه از رایانهٔ دیگری کپی شده (Acronis، Ghost، کلون)، " +
            "از «ابزارها ← تغییر شناسه (برای رایانهٔ کپی‌شده)» استفاده کنید.";

        // A finding that spells out the clone consequence, or null when it would add nothing:
        // when the state does not apply, when an override address is set, or when the stored
        // ID matches an ID derived from any live card or from the state itself.
        internal static DiagnosticResultText CloneHint(string storedId, CloneMacState state,
            IEnumerable<MacCard> cards)
        {
            // A blank stored ID or a missing state also gives null, since there is then nothing to
            // compare against.
            if (string.IsNullOrWhiteSpace(storedId) || state == null || !state.Applies
                || state.Override != null)
            {
                return null;
            }
            List<string> candidates = new List<string>();
            // A null card list is treated as empty, so the state's own ID can still be the only
            // candidate.
            foreach (MacCard card in cards ?? Enumerable.Empty<MacCard>())
            {
                // Only six-byte addresses with at least one non-zero byte are turned into IDs;
                // short, null or all-zero addresses are skipped.
                if (card != null && card.Mac != null && card.Mac.Length == 6
                    && card.Mac.Any(b => b != 0))
                {
                    candidates.Add(MilelixCloneMac.IdFor(card.Mac));
                }
            }
            // The state's ID counts even if its card is absent from the live list.
            if (state.Id != null)
            {
                candidates.Add(state.Id);
            }
            // With no candidates there is no basis for a mismatch. The stored ID is trimmed before
            // the exact string match, so a stored " ABC " matches a candidate "ABC" and no hint is
            // shown.
            if (candidates.Count == 0 || candidates.Contains(storedId.Trim()))
            {
                return null;
            }
            // state.Card is dereferenced here for its name and address text, so any state that
            // passes the checks above must carry a card.
            string finding = "شناسهٔ ذخیره‌شده با کارت شبکهٔ این رایانه نمی‌خواند. اگر ویندوز این رایانه از رایانهٔ دیگری کپی شده (Acronis، Ghost، کلون)، " +
                "از «ابزارها ← تغییر شناسه (برای رایانهٔ کپی‌شده)» استفاده کنید. (شناسهٔ ذخیره‌شده: " +
                storedId.Trim() + "؛ شناسه‌ای که از کارت «" + state.Card.Name + "» با آدرس " + state.Card.MacText + " ساخته می‌شود: " + state.Id + ")";
            // The virtual-machine sentence is appended only when VmModel is set; otherwise the
            // solution ends after the general advice.
            string solution = "این فقط راهنمایی است و ابزار خودش چیزی را تغییر نمی‌دهد. روی رایانهٔ اصلی (همان که شناسه‌اش باید بماند) شناسه را تغییر ندهید؛ روی هر رایانهٔ کپی‌شده یک بار «ابزارها ← تغییر شناسه (برای رایانهٔ کپی‌شده)» را بزنید." +
                (state.VmModel != null ? " این رایانه مجازی است (" + state.VmModel + ")؛ اگر کارت شبکهٔ آن آدرس MAC تازه ندارد، اول در نرم‌افزار مجازی‌سازی آدرس تازه بسازید." : "");
            return new DiagnosticResultText { Finding = finding, Solution = solution };
        }

        /// <summary>
        /// Confirmation dialog with continue and cancel buttons for a virtual machine; it shows the
        /// card name with its address and the ID that address yields.
        /// </summary>
        internal static MilelixDialogModel VmQuestion(CloneMacState state)
        {
            MilelixDialogModel model = new MilelixDialogModel
            {
                Title = "رایانهٔ مجازی",
                Tone = DialogTone.Warning,
                Confirmation = true,
                PrimaryText = "ادامه",
                CancelText = "انصراف",
                Summary = "این رایانه مجازی است (" + state.VmModel + "). شناسهٔ dalmeza‌دسک از آدرس کارت شبکهٔ مجازی ساخته می‌شود؛ " +
                    "اگر این رایانه از روی دیگری کپی شده، تا آدرس کارت عوض نشود شناسه هم عوض نمی‌شود.",
                Notice = "اگر نشده، «انصراف» را بزنید، رایانه را خاموش کنید و در VMware، Hyper-V، VirtualBox یا Proxmox برای کارت شبکه آدرس MAC تازه بسازید، " +
                    "بعد دوباره «ابزارها ← تغییر شناسه (برای رایانهٔ کپی‌شده)» را بزنید. اگر این کار را کرده‌اید «ادامه» را بزنید."
            };
            model.Facts.Add(new DialogFact("کارت شبکه", state.Card.Name + " — " + state.Card.MacText, true));
            model.Facts.Add(new DialogFact("شناسه‌ای که از این آدرس ساخته می‌شود", state.Id, true));
            return model;
        }

        /// <summary>
        /// Confirmation dialog whose primary action removes the manually set card address. Its
        /// facts list the card name with its description, the current manual address, and the ID
        /// that address currently yields.
        /// </summary>
        internal static MilelixDialogModel OverrideQuestion(CloneMacState state)
        {
            MilelixDialogModel model = new MilelixDialogModel
            {
                Title = "آدرس دستی کارت شبکه",
                Tone = DialogTone.Warning,
                Confirmation = true,
                PrimaryText = "برداشتن آدرس دستی و ساختن شناسهٔ تازه",
                CancelText = "انصراف",
                Summary = "آدرس کارت شبکهٔ «" + state.Card.Name + "» دستی تنظیم شده است (معمولاً در ویندوزهای کلون‌شده) و شناسهٔ dalmeza‌دسک از همین آدرس ساخته می‌شود؛ " +
                    "بدون برداشتن آن، شناسه دوباره همان " + state.Id + " می‌شود.",
                Notice = "کارت شبکه چند ثانیه قطع و وصل می‌شود و به آدرس اصلی کارخانه‌اش برمی‌گردد. اگر از راه دور به این رایانه وصل هستید، اتصال قطع می‌شود و شناسهٔ تازه را باید روی خود این رایانه دید. اگر مودم یا روتر با آدرس MAC به رایانه‌ها IP ثابت می‌دهد، آدرس تازه را آنجا ثبت کنید."
            };
            model.Facts.Add(new DialogFact("کارت شبکه", state.Card.Name + " (" + state.Card.Description + ")", false));
            model.Facts.Add(new DialogFact("آدرس فعلی (دستی)", state.Card.MacText, true));
            model.Facts.Add(new DialogFact("شناسهٔ فعلی از این آدرس", state.Id, true));
            return model;
        }

        /// <summary>
        /// Error dialog. When fix.Error is null, a default summary is used. Details join the log
        /// lines with CRLF, with a null log giving an empty list, and a backup line is added only
        /// when fix.Backup is set.
        /// </summary>
        internal static MilelixDialogModel MacFixFailed(CloneMacFix fix, IEnumerable<string> log)
        {
            return new MilelixDialogModel
            {
                Title = "آدرس کارت شبکه عوض نشد",
                Tone = DialogTone.Error,
                Summary = fix.Error ?? "برداشتن آدرس دستی کامل نشد.",
                Details = string.Join("\r\n", (log ?? Enumerable.Empty<string>()).ToArray()) +
                    (fix.Backup == null ? "" : "\r\nپشتیبان: " + fix.Backup)
            };
        }

        /// <summary>
        /// Success dialog that reports the restored factory address and the ID expected from it,
        /// and points to the backup of the old address.
        /// </summary>
        internal static MilelixDialogModel MacFixDone(CloneMacFix fix)
        {
            return new MilelixDialogModel
            {
                Title = "آدرس کارت شبکه برگشت",
                Tone = DialogTone.Success,
                Summary = "کارت شبکه به آدرس اصلی کارخانه‌اش (" + fix.NewMac + ") برگشت. حالا فایل‌های شناسهٔ dalmeza‌دسک پاک می‌شود تا شناسهٔ تازه (" + fix.NewId + ") ساخته شود.",
                Details = "پشتیبان آدرس قبلی (برای برگرداندن، روی آن دوبار کلیک کنید): " + fix.Backup
            };
        }

        internal static MilelixDialogModel Done(string oldId, string newId, string details)
        {
            // Counts as changed only when the new ID is non-blank and differs under ordinal
            // comparison. For example, old "abc" and new "ABC" count as changed, and a null old ID
            // with a new "x" also counts as changed.
            bool changed = !string.IsNullOrWhiteSpace(newId) && !string.Equals(newId, oldId, StringComparison.Ordinal);
            MilelixDialogModel model = new MilelixDialogModel
            {
                Title = changed ? "شناسه تغییر کرد" : "شناسه",
                Tone = changed ? DialogTone.Success : DialogTone.Info,
                Details = details ?? ""
            };
            // Result chooses among three summaries: new ID unread, ID unchanged, or ID changed.
            model.Summary = Result(oldId, newId);
            if (changed) model.Notice = LoginNotice;
            // Blank IDs are shown as placeholder text instead of an empty fact.
            model.Facts.Add(new DialogFact("شناسهٔ قبلی", string.IsNullOrWhiteSpace(oldId) ? "خوانده نشد" : oldId, true));
            model.Facts.Add(new DialogFact("شناسهٔ تازه", string.IsNullOrWhiteSpace(newId) ? "هنوز خوانده نشد" : newId, true));
            return model;
        }

        /// <summary>
        /// Blank new ID means the reinstall finished but no ID was read yet. An ordinally equal ID
        /// is explained by the card address still matching the machine that made it. Otherwise the
        /// new ID is shown, with the old one in parentheses only when the old one is non-blank.
        /// </summary>
        internal static string Result(string oldId, string newId)
        {
            if (string.IsNullOrWhiteSpace(newId))
            {
                return "dalmeza‌دسک دوباره نصب شد و فایل‌های شناسه پاک شدند، ولی شناسهٔ تازه هنوز خوانده نشد. dalmeza‌دسک را باز کنید و شناسهٔ تازه را در صفحهٔ اصلی آن ببینید. اگر این رایانه به حساب وارد شده بود، یک بار خارج و دوباره وارد شوید.";
            }
            if (string.Equals(newId, oldId, StringComparison.Ordinal))
            {
                return "dalmeza‌دسک دوباره نصب شد، ولی شناسه همان " + newId +
                    " ماند: شناسه از آدرس کارت شبکه ساخته می‌شود و آدرس کارت این رایانه با رایانه‌ای که این شناسه را ساخته یکی است " +
                    "(آدرس دستی کارت شبکه، یا رایانهٔ مجازی‌ای که آدرس MAC تازه نگرفته). با پشتیبانی dalmeza تماس بگیرید.";
            }
            return "شناسهٔ تازهٔ این رایانه: " + newId +
                (string.IsNullOrWhiteSpace(oldId) ? "" : " (شناسهٔ قبلی: " + oldId + ")") + ". اگر این رایانه به حساب وارد شده بود، یک بار خارج و دوباره وارد شوید.";
        }

        // Deletes the given identity files after saving a byte-for-byte backup of each. The
        // backup is written and verified before the delete, so a failed copy never removes
        // anything. A file that cannot be handled is reported and left in place.
        internal static int ClearServiceIdentity(IEnumerable<string> files, string backupFolder, Action<string> log)
        {
            // The sequence number keeps backups of same-named files from different folders apart.
            // For example, two MilelixDesk.toml files become ServiceIdentity-0-MilelixDesk.toml
            // and ServiceIdentity-1-MilelixDesk.toml. Missing files use no number.
            int removed = 0, sequence = 0;
            // A null file list removes nothing and returns 0.
            foreach (string path in files ?? Enumerable.Empty<string>())
            {
                try
                {
                    if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                    // Runs before any read, so anything it throws reaches the catch below and the
                    // file stays untouched.
                    MilelixDataFiles.RequirePlainPath(path);
                    byte[] original = File.ReadAllBytes(path);
                    // The counter is incremented as soon as the name is built, so a file that
                    // fails later still uses up its number.
                    string backup = Path.Combine(backupFolder,
                        "ServiceIdentity-" + (sequence++) + "-" + Path.GetFileName(path));
                    File.WriteAllBytes(backup, original);
                    // Reading the backup back and comparing bytes confirms the copy before
                    // anything is deleted.
                    if (!File.ReadAllBytes(backup).SequenceEqual(original))
                        throw new IOException("backup copy differs");
                    File.Delete(path);
                    // The delete is confirmed by checking that the file is gone; otherwise it is
                    // reported as not removed.
                    if (File.Exists(path)) throw new IOException("file still there");
                    removed++;
                    log("Service identity removed: " + path + " (backup " + backup + ")");
                }
                catch (Exception e)
                {
                    // The catch is per file, so one failure is logged and the loop moves on to the
                    // next path.
                    log("Service identity NOT removed: " + path + " | " + e.GetBaseException().Message);
                }
            }
            // Only files actually deleted are counted; skipped and failed paths are not.
            return removed;
        }

        // Renames an existing marker file to a timestamped sibling and returns its new path,
        // or null when there is no marker.
        internal static string RetirePendingIdentity(string marker, DateTime now)
        {
            if (string.IsNullOrEmpty(marker) || !File.Exists(marker)) return null;
            // The invariant culture keeps the timestamp in Gregorian digits whatever the machine's
            // locale, which is needed under a Persian locale whose calendar would differ.
            string retired = marker + ".retired-by-id-reset-" +
                now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // File.Move throws if a file with the retired name already exists; that exception is
            // not caught here and reaches the caller.
            File.Move(marker, retired);
            return retired;
        }

        // Waits up to `timeout` for a value that is different from the old one.
        internal static string WaitForNewId(Func<string> read, string oldId, TimeSpan timeout, Action<int> sleep)
        {
            string current = null;
            // The timeout is split into 2-second rounds, with at least one. For example, 15
            // seconds gives 15000/2000 = 7.5, truncated to 7 rounds, and 1 second still gives 1
            // round.
            int rounds = Math.Max(1, (int)(timeout.TotalMilliseconds / 2000));
            for (int round = 0; round < rounds; round++)
            {
                // A failing read is ignored, and current keeps whatever the previous round read.
                try { current = read(); } catch (Exception) { }
                if (!string.IsNullOrWhiteSpace(current) && !string.Equals(current, oldId, StringComparison.Ordinal))
                    return current;
                // Sleeps after every unsuccessful round, including the last, before returning.
                sleep(2000);
            }
            // On timeout, returns the last value read, which may be null or equal to oldId, so the
            // caller must compare again.
            return current;
        }
    }

    /// <summary>
    /// Finding and solution pair returned by CloneHint for display.
    /// </summary>
    internal sealed class DiagnosticResultText
    {
        internal string Finding;
        internal string Solution;
    }
}
