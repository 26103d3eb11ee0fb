/*
 * Decides whether a Windows Installer package may be installed straight over the older copies of
 * the product already present, instead of going through the removal path first. A caller fills
 * UpgradeFacts with what it read from the package and adds an OldProductFact for each copy it
 * found. Decide then runs a fixed series of checks and returns an UpgradeChoice naming the first
 * check that fails, or InPlace with a summary. Covered tests one installed version against the
 * package's Upgrade rows, and the helpers normalize GUIDs, versions and folder paths for these
 * comparisons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// One copy of the product found on the machine. Decide counts it as installed only when
    /// MsiInstalled is set, treats Related as sharing the package's UpgradeCode, and uses Folder,
    /// VersionText and UnderTemp to judge copies outside Windows Installer.
    /// </summary>
    internal sealed class OldProductFact
    {
        internal string Name;
        internal string VersionText;
        internal string ProductCode;
        internal string Folder;
        internal Version Version;
        internal bool MsiInstalled;
        internal bool Related;
        internal bool FilesPresent;
        internal bool UnderTemp;
    }

    /// <summary>
    /// One row of the package's Upgrade table; Attributes holds bit flags that are tested against
    /// the constants in MilelixUpgradeFirst.
    /// </summary>
    internal sealed class UpgradeRow
    {
        internal string UpgradeCode;
        internal string VersionMin;
        internal string VersionMax;
        internal int Attributes;
    }

    /// <summary>
    /// RemoveExistingProducts and InstallInitialize are the sequence numbers of those actions;
    /// Decide treats zero or less as absent.
    /// </summary>
    internal sealed class UpgradeFacts
    {
        internal bool PackageIsMsi;
        internal string UpgradeCode;
        internal string ProductCode;
        internal Version Version;
        internal bool ResetRandomId;
        internal int RemoveExistingProducts;
        internal int InstallInitialize;
        internal readonly List<UpgradeRow> Rows = new List<UpgradeRow>();
        internal readonly List<OldProductFact> Old = new List<OldProductFact>();
    }

    internal sealed class UpgradeChoice
    {
        internal bool InPlace;
        internal string Reason;

        /// <summary>
        /// Builds a refusal, because InPlace stays false.
        /// </summary>
        internal static UpgradeChoice No(string reason)
        {
            return new UpgradeChoice { Reason = reason };
        }
    }

    internal static class MilelixUpgradeFirst
    {
        /// <summary>
        /// Windows Installer Upgrade table attribute bits: detect only, minimum version inclusive,
        /// and maximum version inclusive.
        /// </summary>
        internal const int OnlyDetect = 0x2;
        internal const int MinInclusive = 0x100;
        internal const int MaxInclusive = 0x200;

        internal static UpgradeChoice Decide(UpgradeFacts facts)
        {
            // Checks run in order and the first failure decides; the package itself is checked
            // before any installed product.
            if (facts == null || !facts.PackageIsMsi)
                return UpgradeChoice.No("the package is not an MSI");
            if (facts.ResetRandomId)
                return UpgradeChoice.No("an ID reset needs the full removal");
            // A GUID passes only when Code can parse it into a non-empty value.
            if (Code(facts.UpgradeCode) == null || Code(facts.ProductCode) == null ||
                facts.Version == null)
                return UpgradeChoice.No(
                    "UpgradeCode, ProductCode or version of the package unreadable");
            // With MajorUpgrade missing there is nothing to over-install into.
            if (facts.RemoveExistingProducts <= 0 || facts.InstallInitialize <= 0)
                return UpgradeChoice.No(
                    "RemoveExistingProducts or InstallInitialize missing in the package");
            // Removal placed before InstallInitialize works on the old product
            // OUTSIDE the transaction: no rollback would restore it.
            if (facts.RemoveExistingProducts < facts.InstallInitialize)
                return UpgradeChoice.No(
                    "the package removes the old product before InstallInitialize " +
                    "(outside the transaction: no rollback)");

            // Entries not registered with Windows Installer are left out here and judged later as
            // possible stray copies.
            var installed = facts.Old.Where(o => o.MsiInstalled).ToList();
            var related = installed.Where(o => o.Related).ToList();
            if (related.Count == 0)
                return UpgradeChoice.No(
                    "no installed product with the package's UpgradeCode");
            // A foreign Windows Installer product would not be removed by
            // the package's own Upgrade table.
            var foreign = installed.FirstOrDefault(o => !o.Related);
            if (foreign != null)
                return UpgradeChoice.No(
                    "installed Windows Installer product with another UpgradeCode: " +
                    foreign.Name);
            foreach (var product in related)
            {
                // Every related product must pass every check; one failure refuses the whole
                // install.
                if (Code(product.ProductCode) == null)
                    return UpgradeChoice.No("product code of " + product.Name + " unreadable");
                // Both sides are compared after Code, so different spellings of the same GUID
                // count as equal.
                if (Code(product.ProductCode) == Code(facts.ProductCode))
                    return UpgradeChoice.No(
                        product.Name + " has the package's own ProductCode");
                // Uses the plain Version ordering on all four fields, and an unreadable version
                // also refuses.
                if (product.Version == null || product.Version.CompareTo(facts.Version) >= 0)
                    return UpgradeChoice.No(product.Name + " is not older than the package");
                // The package must itself remove this version through its own Upgrade rows, as
                // judged by Covered.
                if (!Covered(facts, product.Version))
                    return UpgradeChoice.No(
                        "the package's Upgrade table does not remove " + product.Name + " " +
                        product.Version);
                if (!product.FilesPresent)
                    return UpgradeChoice.No(
                        "the program files of " + product.Name +
                        " are gone (half-removed: the removal path clears it)");
            }
            // A copy that Windows Installer does not know about would never be
            // touched by the MSI's own removal.
            var stray = facts.Old.FirstOrDefault(o =>
                !o.MsiInstalled && o.FilesPresent && !o.UnderTemp &&
                !related.Any(r =>
                    SameFolder(r.Folder, o.Folder) ||
                    (!string.IsNullOrEmpty(o.VersionText) &&
                     string.Equals(o.VersionText, r.VersionText,
                         StringComparison.OrdinalIgnoreCase))));
            // A stray is a copy outside Windows Installer that has its files present, is not under
            // a temporary folder, and matches no related product by folder or by version text
            // compared case-insensitively. Example: a copy in another folder with the same version
            // text as a related product is taken as that product and passes.
            if (stray != null)
                return UpgradeChoice.No(
                    "a copy outside Windows Installer is installed: " + stray.Name +
                    " in " + stray.Folder);
            return new UpgradeChoice
            {
                InPlace = true,
                Reason = "installed over " + string.Join(", ",
                    related.Select(o => o.Name + " " + o.Version).ToArray()) +
                    " (same UpgradeCode " + Code(facts.UpgradeCode) +
                    "; RemoveExistingProducts " + facts.RemoveExistingProducts +
                    " after InstallInitialize " + facts.InstallInitialize +
                    ": a failed install rolls the old product back)",
            };
        }

        /// <summary>
        /// Returns true as soon as one row carries the package's UpgradeCode, is not detect-only,
        /// and holds the version between its bounds; installed must not be null once a row has a
        /// bound.
        /// </summary>
        internal static bool Covered(UpgradeFacts facts, Version installed)
        {
            var at = Three(installed);
            foreach (var row in facts.Rows)
            {
                if (Code(row.UpgradeCode) != Code(facts.UpgradeCode)) continue;
                if ((row.Attributes & OnlyDetect) != 0) continue;
                var min = Three(Parse(row.VersionMin));
                var max = Three(Parse(row.VersionMax));
                // A bound that is present but unreadable skips the row, while an empty bound
                // leaves that side open.
                if (!string.IsNullOrEmpty(row.VersionMin) && min == null) continue;
                if (!string.IsNullOrEmpty(row.VersionMax) && max == null) continue;
                if (min != null)
                {
                    // Compare the missing version field as zero. Deliberately
                    // not the Version class ordering, where a missing field
                    // sorts below every present one.
                    var above = (row.Attributes & MinInclusive) != 0
                        ? at.CompareTo(min) >= 0
                        : at.CompareTo(min) > 0;
                    if (!above) continue;
                }
                if (max != null)
                {
                    // Bounds are exclusive unless their attribute bit is set. Example: a row from
                    // 1.0 to 2.0 with only MinInclusive covers 1.0, reduced to 1.0.0, and 1.9.5,
                    // but not 2.0.
                    var below = (row.Attributes & MaxInclusive) != 0
                        ? at.CompareTo(max) <= 0
                        : at.CompareTo(max) < 0;
                    if (!below) continue;
                }
                return true;
            }
            return false;
        }

        // Reduce to major.minor.build, a missing build counting as zero.
        internal static Version Three(Version v)
        {
            return v == null ? null : new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }

        internal static Version Parse(string text)
        {
            Version v;
            // Blank or unparsable text gives null; Version.TryParse also rejects a single number
            // such as 5.
            return string.IsNullOrWhiteSpace(text) || !Version.TryParse(text.Trim(), out v)
                ? null
                : v;
        }

        internal static string Code(string value)
        {
            Guid g;
            // Any format that Guid.TryParse accepts is turned into the braced upper-case form, so
            // codes can be compared as strings; the empty GUID counts as unreadable.
            if (!Guid.TryParse((value ?? "").Trim(), out g) || g == Guid.Empty)
                return null;
            return g.ToString("B").ToUpperInvariant();
        }

        internal static bool SameFolder(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return false;
            // Strips spaces and quotes, turns slashes into backslashes and drops trailing
            // backslashes before a case-insensitive compare, so C:/App/ equals c:\app; blank input
            // never matches.
            Func<string, string> key = s =>
            {
                string t = s.Trim().Trim('"').Replace('/', '\\');
                return t.TrimEnd('\\');
            };
            return string.Equals(key(a), key(b), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool UnderTemp(string folder, IEnumerable<string> tempRoots)
        {
            if (string.IsNullOrWhiteSpace(folder)) return false;
            // A trailing backslash is added so the last folder name can match the pattern and so
            // prefix tests stop at a folder boundary.
            string path = folder.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\') + @"\";
            // Any folder level named Temp or Tmp counts, in any case.
            if (Regex.IsMatch(path, @"\\(Temp|Tmp)\\", RegexOptions.IgnoreCase))
                return true;
            // Otherwise the path must lie inside one of the given roots, and blank roots are
            // ignored; a root of D:\Work does not take in D:\Workshop. tempRoots itself must not
            // be null.
            return tempRoots.Where(t => !string.IsNullOrWhiteSpace(t)).Any(t =>
                path.StartsWith(t.Trim().TrimEnd('\\') + @"\",
                    StringComparison.OrdinalIgnoreCase));
        }
    }

    internal sealed class MsiLogFacts
    {
        internal bool Read;
        internal int DllActions;
        internal int Dll1157;
        internal bool Error1723;
        internal string FailedAction;
        internal int? FirstError;
    }
}
