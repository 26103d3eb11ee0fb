/*
 * Derives the client ID from a network card's address, reports whether a manual address overrides
 * that card and whether the computer model looks like a virtual machine, and can remove the
 * override. All system access goes through ICloneMacOps, so Assess and Fix only decide the order
 * of steps and the messages. Assess fills a CloneMacState that Fix takes as input. Fix backs up
 * the card's class key to a .reg file, removes the manual address, restarts the card, then polls
 * until a different address appears. Each failure ends Fix with an error and skips the later
 * steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>Detects a cloned computer by its network card address and removes a manually set card address.</summary>
    internal static class MilelixCloneMac
    {
        /// <summary>Network adapters' setup class; each adapter has a numbered subkey (0000, 0001, ...) below it.</summary>
        internal const string ClassRoot = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

        // Manufacturer/model texts of virtual machines (generic words only).
        private static readonly Regex Virtual = new Regex(@"virtual|\bkvm\b|\bhvm\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The client ID derived from a six-byte card address.</summary>
        internal static string IdFor(byte[] mac)
        {
            if (mac == null || mac.Length != 6) throw new ArgumentException("a card address has six bytes");
            // ID rule: the six bytes as one big-endian 48-bit number, mod 900,000,000, plus 100,000,000 (always nine digits).
            ulong value = 0;
            // Builds a 48-bit number from the six bytes, so it fits easily in a ulong; for example
            // 00-00-00-00-01-00 gives 256, and 256 % 900000000 + 100000000 gives the ID 100000256.
            foreach (byte b in mac) value = (value << 8) | b;
            // The result always lies between 100000000 and 999999999.
            return (value % 900000000UL + 100000000UL).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>"AA-BB-CC-DD-EE-FF".</summary>
        internal static string Text(byte[] mac)
        {
            return mac == null ? "" : BitConverter.ToString(mac);
        }

        internal static bool Usable(byte[] mac)
        {
            // An address of six zero bytes counts as no address.
            return mac != null && mac.Length == 6 && mac.Any(b => b != 0);
        }

        /// <summary>Reads the card the ID is derived from, any manual address on it and whether this is a virtual machine.</summary>
        internal static CloneMacState Assess(ICloneMacOps ops)
        {
            CloneMacState state = new CloneMacState();
            try
            {
                // The first usable card, in the order ops.Cards returns them, is the one the ID
                // comes from; a failed read leaves Card null.
                state.Card = (ops.Cards() ?? new List<MacCard>()).FirstOrDefault(c => c != null && Usable(c.Mac));
            }
            catch (Exception e) { ops.Log("Network cards not read: " + e.GetBaseException().Message); }
            // Without a card, Applies stays false, and neither the manual address nor the model is
            // read.
            if (state.Card == null)
            {
                ops.Log("No active network card with an address; the card step does not apply.");
                return state;
            }
            state.Applies = true;
            state.Id = IdFor(state.Card.Mac);
            ops.Log("Card: " + state.Card.Name + " (" + state.Card.Description + ") " + state.Card.MacText + " -> ID " + state.Id);
            try
            {
                string key = ops.ClassKey(state.Card);
                string value = key == null ? null : ops.Override(key);
                // A blank value counts as no override, so Fix will refuse to run.
                state.Override = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                ops.Log("Manual address: " + (key == null ? "class key not found" : state.Override ?? "none") + (key == null ? "" : " (" + key + ")"));
            }
            catch (Exception e) { ops.Log("Manual address not read: " + e.GetBaseException().Message); }
            try
            {
                string model = ops.Model();
                if (model != null && Virtual.IsMatch(model)) state.VmModel = model.Trim();
                ops.Log("Computer model: " + (model ?? "-") + (state.VmModel != null ? " (virtual machine)" : ""));
            }
            catch (Exception e) { ops.Log("Computer model not read: " + e.GetBaseException().Message); }
            return state;
        }

        /// <summary>Removes the manual address after backing it up into folder, and reports the new address and ID.</summary>
        internal static CloneMacFix Fix(ICloneMacOps ops, CloneMacState state, string folder)
        {
            CloneMacFix fix = new CloneMacFix();
            // Fix needs a state from Assess that found an override; without one it returns an
            // error and touches nothing.
            if (state == null || state.Card == null || state.Override == null)
            {
                fix.Error = "آدرس دستی\u200Cای روی کارت شبکه نیست که برداشته شود.";
                return fix;
            }
            string key;
            try
            {
                key = ops.ClassKey(state.Card);
                if (key == null) throw new IOException("کلید رجیستری کارت شبکه پیدا نشد.");
                // The file is named after the last segment of the key path; subkey 0001 gives
                // NetworkAddress-0001.reg.
                string file = Path.Combine(folder, "NetworkAddress-" + key.Substring(key.LastIndexOf('\\') + 1) + ".reg");
                ops.Export(key, file);
                // A missing or empty backup counts as a failure, so the override is only removed
                // after a non-empty backup exists.
                if (!File.Exists(file) || new FileInfo(file).Length == 0) throw new IOException("فایل پشتیبان ساخته نشد.");
                fix.Backup = file;
                ops.Log("Card address backup: " + file);
            }
            catch (Exception e)
            {
                fix.Error = "پشتیبان آدرس دستی کارت شبکه ساخته نشد (" + e.GetBaseException().Message + ")؛ چیزی تغییر نکرد.";
                return fix;
            }
            try
            {
                ops.RemoveOverride(key);
                ops.Log("Manual address removed from " + key);
            }
            catch (Exception e)
            {
                fix.Error = "آدرس دستی کارت شبکه برداشته نشد (" + e.GetBaseException().Message + ").";
                return fix;
            }
            try { ops.Restart(state.Card); }
            catch (Exception e)
            {
                // At this point the override is already gone, so the message asks for a reboot
                // instead of a retry.
                fix.Error = "آدرس دستی برداشته شد ولی کارت شبکه دوباره راه\u200Cاندازی نشد (" + e.GetBaseException().Message + ")؛ رایانه را دوباره راه\u200Cاندازی کنید و بعد دوباره «تغییر شناسه» را بزنید.";
                return fix;
            }
            // The card may take some seconds to come back with its factory address.
            for (int attempt = 0; attempt < 15; attempt++)
            {
                MacCard card = null;
                try
                {
                    // Matches the card by Id when the listed card has one, and by Name otherwise.
                    card = (ops.Cards() ?? new List<MacCard>()).FirstOrDefault(c => c != null
                        && (c.Id != null ? string.Equals(c.Id, state.Card.Id, StringComparison.OrdinalIgnoreCase) : c.Name == state.Card.Name));
                }
                catch (Exception e) { ops.Log("Network cards not read: " + e.GetBaseException().Message); }
                // Success requires a usable address that differs from the old one; an unchanged
                // address means the card is not back yet.
                if (card != null && Usable(card.Mac) && !card.Mac.SequenceEqual(state.Card.Mac))
                {
                    fix.NewMac = Text(card.Mac);
                    fix.NewId = IdFor(card.Mac);
                    fix.Done = true;
                    ops.Log("New card address " + fix.NewMac + " -> ID " + fix.NewId);
                    return fix;
                }
                // Fifteen failed reads with a two-second wait after each give the card about
                // thirty seconds before the error below.
                ops.Wait(2000);
            }
            fix.Error = "آدرس دستی برداشته شد ولی کارت شبکه با آدرس تازه برنگشت؛ رایانه را دوباره راه\u200Cاندازی کنید و بعد دوباره «تغییر شناسه» را بزنید.";
            return fix;
        }
    }
}
