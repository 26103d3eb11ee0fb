/*
 * Reads facts from MSI packages and from the Windows Installer product registry, keeps copies of
 * earlier packages, and runs msiexec for the steps of an install rescue. Property, Query,
 * ProductInfo and RelatedProducts read through msi.dll. Facts combines their answers with the
 * plan's old and unresolved installations into an UpgradeFacts. CapturePrevious and
 * OtherArchitecture each pick or fetch a package, check it, and CapturePrevious keeps copies while
 * OtherArchitecture hands its package to RunMsi. VerifyTrust and SignerName check Authenticode
 * signatures through wintrust and the certificate API, and native handles and unmanaged buffers
 * are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PrilaVia
{
    /// Machine-side effects of the install rescue: MSI properties, previous packages, the 32-bit fallback and msiexec runs.
    internal static class MilelixRescueNative
    {
        /// A property from an MSI package's Property table; null when the package has none.
        internal static string Property(string msiPath, string name)
        {
            // Single quotes are removed from the name so it stays inside the SQL string literal;
            // one column is asked for, and only the first matching row's value is used.
            List<string[]> rows = Query(msiPath, "SELECT `Value` FROM `Property` WHERE `Property` = '" + name.Replace("'", "") + "'", 1);
            return rows.Count == 0 ? null : rows[0][0];
        }

        /// Gathers what MilelixUpgradeFirst.Decide needs about the package and the installed products.
        internal static UpgradeFacts Facts(string installer, bool exe, MilelixUpdatePlan plan, Version packageVersion)
        {
            // An exe package is not opened as an MSI database, so its facts carry only the package
            // kind, the version and the plan's ResetRandomId, and every MSI field keeps its
            // default.
            var facts = new UpgradeFacts { PackageIsMsi = !exe, Version = packageVersion, ResetRandomId = plan.ResetRandomId };
            if (exe) return facts;
            facts.UpgradeCode = Property(installer, "UpgradeCode");
            facts.ProductCode = Property(installer, "ProductCode");
            // Rows whose Sequence is not a number are skipped, and if an action appears twice the
            // later row wins; the two numbers let Decide see where RemoveExistingProducts sits
            // relative to InstallInitialize.
            foreach (string[] row in Query(installer, "SELECT `Action`, `Sequence` FROM `InstallExecuteSequence`", 2))
            {
                int sequence;
                if (!int.TryParse(row[1], out sequence)) continue;
                if (row[0] == "RemoveExistingProducts") facts.RemoveExistingProducts = sequence;
                else if (row[0] == "InstallInitialize") facts.InstallInitialize = sequence;
            }
            foreach (string[] row in Query(installer, "SELECT `UpgradeCode`, `VersionMin`, `VersionMax`, `Attributes` FROM `Upgrade`", 4))
            {
                int attributes;
                // A missing or non-numeric Attributes value leaves attributes at 0 and the row is
                // still added.
                int.TryParse(row[3], out attributes);
                facts.Rows.Add(new UpgradeRow { UpgradeCode = row[0], VersionMin = row[1], VersionMax = row[2], Attributes = attributes });
            }
            // Empty when the package has no usable UpgradeCode, since RelatedProducts returns no
            // codes once Code gives null.
            List<string> related = RelatedProducts(facts.UpgradeCode);
            // Three temp locations are handed to UnderTemp; the two environment variables are null
            // when unset.
            List<string> temps = new List<string> { Path.GetTempPath(), Environment.GetEnvironmentVariable("TEMP"), Environment.GetEnvironmentVariable("TMP") };
            foreach (MilelixInstallationInfo found in plan.OldInstallations.Concat(plan.UnresolvedInstallations))
            {
                // Normalized product code, or null for an entry that is not a Windows Installer
                // product; a null code makes both MsiInstalled and Related false.
                string code = MilelixUpgradeFirst.Code(found.ProductCode);
                facts.Old.Add(new OldProductFact
                {
                    Name = found.DisplayText, VersionText = found.DisplayVersion, ProductCode = found.ProductCode,
                    Folder = found.InstallLocation, Version = found.ParsedVersion,
                    MsiInstalled = code != null && MsiQueryProductState(code) == InstallStateDefault,
                    Related = code != null && related.Contains(code),
                    FilesPresent = FilesPresent(found.InstallLocation),
                    UnderTemp = MilelixUpgradeFirst.UnderTemp(found.InstallLocation, temps)
                });
            }
            // Products Windows Installer relates to the package but the Uninstall entries did not
            // name (hidden from the list) are facts too.
            foreach (string code in related.Where(c => !facts.Old.Any(o => MilelixUpgradeFirst.Code(o.ProductCode) == c)))
            {
                // These products have no Uninstall entry to read, so name, folder and version come
                // from Windows Installer, and a missing ProductName falls back to the product code
                // itself.
                string folder = ProductInfo(code, "InstallLocation");
                string version = ProductInfo(code, "VersionString");
                facts.Old.Add(new OldProductFact
                {
                    Name = ProductInfo(code, "ProductName") ?? code, VersionText = version, ProductCode = code, Folder = folder,
                    Version = MilelixInstallationInfo.ParseVersion(version), MsiInstalled = true, Related = true,
                    FilesPresent = FilesPresent(folder), UnderTemp = MilelixUpgradeFirst.UnderTemp(folder, temps)
                });
            }
            return facts;
        }

        /// Keeps the installer packages of the installed version, for a reinstall if the new one fails.
        internal static List<PreviousPackage> CapturePrevious(MilelixUpdatePlan plan, Action<string> log, out string previousVersion)
        {
            var kept = new List<PreviousPackage>();
            // Only installations with both a parsed version and an MSI product code qualify, and
            // the highest version wins; with 1.2.0 and 1.3.1 installed, 1.3.1 is chosen and its
            // DisplayVersion becomes previousVersion.
            MilelixInstallationInfo installed = plan.OldInstallations.Where(i => i.ParsedVersion != null && MilelixUpgradeFirst.Code(i.ProductCode) != null)
                .OrderByDescending(i => i.ParsedVersion).FirstOrDefault();
            previousVersion = installed == null ? null : installed.DisplayVersion;
            if (installed == null) { log("Previous package: no installed MSI product with a readable version"); return kept; }
            string code = MilelixUpgradeFirst.Code(installed.ProductCode);
            // The tool's own cache holds whole signed packages; the Windows Installer copy is the
            // one the product was installed from.
            var candidates = new List<KeyValuePair<string, string>>();
            // A failure to read one source is logged and leaves the other source's candidates in
            // the list.
            try
            {
                if (Directory.Exists(InstallerCache.DefaultRoot))
                    foreach (string file in Directory.GetFiles(InstallerCache.DefaultRoot, "*.msi", SearchOption.AllDirectories))
                        candidates.Add(new KeyValuePair<string, string>(file, MilelixInstallRescue.SourceToolCache));
            }
            catch (Exception error) { log("Previous package: tool cache not read: " + error.GetBaseException().Message); }
            try
            {
                // LocalPackage is the package copy Windows Installer keeps for the product; a null
                // or empty answer adds no candidate.
                string local = ProductInfo(code, "LocalPackage");
                if (!string.IsNullOrEmpty(local)) candidates.Add(new KeyValuePair<string, string>(local, MilelixInstallRescue.SourceWindowsCache));
            }
            catch (Exception error) { log("Previous package: Windows Installer cache not read: " + error.GetBaseException().Message); }
            foreach (KeyValuePair<string, string> candidate in candidates)
            {
                try
                {
                    // Each candidate is opened as an MSI to read its version and product code; a
                    // file that cannot be opened throws here and is logged as skipped.
                    Version version = MilelixInstallationInfo.ParseVersion(Property(candidate.Key, "ProductVersion"));
                    bool codeMatches = MilelixUpgradeFirst.Code(Property(candidate.Key, "ProductCode")) == code;
                    // Only a tool-cache file can count as signed; a Windows Installer cache copy
                    // always has signerValid false and is judged by PreviousAcceptable on its
                    // source.
                    bool signerValid = candidate.Value == MilelixInstallRescue.SourceToolCache && VerifyTrust(candidate.Key) == 0;
                    if (!MilelixInstallRescue.PreviousAcceptable(installed.ParsedVersion, version, candidate.Value, signerValid, codeMatches))
                    {
                        log("Previous package not usable: " + candidate.Key + "; version=" + version + "; productCode=" + codeMatches + "; signed=" + signerValid);
                        continue;
                    }
                    // Copied out, since the removal of the old version takes the Windows Installer
                    // copy with it and the cache may be pruned.
                    string folder = Path.Combine(MilelixDataFiles.DiagnosticFolder, "Previous-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    // Each kept package gets its own folder with 8 hex digits of a new GUID, so
                    // two candidates of the same version do not overwrite each other's copy.
                    Directory.CreateDirectory(folder);
                    string copy = Path.Combine(folder, "MilelixDesk-" + version + ".msi");
                    File.Copy(candidate.Key, copy, true);
                    kept.Add(new PreviousPackage { Path = copy, Source = candidate.Value, Version = version });
                    log("Previous package kept: " + copy + " from " + candidate.Value + "; version=" + version);
                }
                catch (Exception error) { log("Previous package skipped: " + candidate.Key + ": " + error.GetBaseException().Message); }
            }
            return kept;
        }

        /// The real Windows version (RtlGetVersion is not shimmed to 6.2 like Environment.OSVersion).
        internal static Version WindowsVersion()
        {
            // RtlGetVersion reads the structure size from Size, so it has to be set before the
            // call.
            var info = new OsVersionInfo { Size = Marshal.SizeOf(typeof(OsVersionInfo)) };
            int status = RtlGetVersion(ref info);
            // Any non-zero NTSTATUS is thrown, formatted as eight hex digits.
            if (status != 0) throw new Win32Exception("RtlGetVersion: 0x" + status.ToString("X8"));
            // Only major, minor and build are kept; the service pack text is not used.
            return new Version(info.Major, info.Minor, info.Build);
        }

        /// Whether a MilelixDesk product (or one with the given UpgradeCode) is still installed.
        internal static bool StillInstalled(MilelixUpdatePlan plan, string upgradeCode)
        {
            // Three checks in turn, any one enough: a MilelixDesk Uninstall entry still listed, a
            // plan installation whose product code Windows Installer reports as installed, then
            // any product registered under the upgrade code.
            if (DiagnosticEngine.FindInstalledApplicationsStrict().Count > 0) return true;
            if (plan.OldInstallations.Concat(plan.UnresolvedInstallations).Any(i => MilelixUpgradeFirst.Code(i.ProductCode) != null && MsiQueryProductState(MilelixUpgradeFirst.Code(i.ProductCode)) == InstallStateDefault)) return true;
            return RelatedProducts(upgradeCode).Count > 0;
        }

        /// Downloads and installs the 32-bit package.
        internal static RescueAttempt OtherArchitecture(MilelixUpdatePlan plan, Action<int, string> progress, Action<string> log)
        {
            // Built before the try so the catch can report the folder, whether or not it was
            // created.
            string folder = Path.Combine(Path.GetTempPath(), "MilelixDeskX86-" + Guid.NewGuid().ToString("N"));
            try
            {
                var transport = new InstallerHttpTransport(45000);
                SiteRelease site = UnifiedSiteUpdate.Discover(transport.OpenWithoutRedirect, false, false);
                // Discover gives null when the site has no 32-bit package (404).
                if (site == null) return new RescueAttempt { Step = RescueStep.OtherArchitecture, Reason = "سایت درسان بستهٔ ۳۲ بیتی منتشرشده‌ای ندارد" };
                // The versions of every planned installation, some possibly null;
                // OtherArchitectureVersionOk refuses a site version older than what was removed.
                Version siteVersion = MilelixInstallationInfo.ParseVersion(site.Version);
                var removed = plan.OldInstallations.Concat(plan.UnresolvedInstallations).Select(i => i.ParsedVersion).ToList();
                if (!MilelixInstallRescue.OtherArchitectureVersionOk(siteVersion, removed))
                    return new RescueAttempt { Step = RescueStep.OtherArchitecture, Version = site.Version, Reason = "نسخهٔ ۳۲ بیتی سایت (" + site.Version + ") از نسخهٔ حذف‌شده قدیمی‌تر است" };
                Directory.CreateDirectory(folder);
                // The local file takes the last segment of the URL path, e.g. a URL ending in
                // /x86/MilelixDesk-1.4.0-x86.msi gives MilelixDesk-1.4.0-x86.msi inside the new
                // folder.
                string file = Path.Combine(folder, Path.GetFileName(new Uri(site.Url).AbsolutePath));
                using (InstallerAcquisition acquisition = InstallerCache.Acquire(site.Url, file, InstallerCache.DefaultRoot, transport, progress, log))
                {
                    // The package is inspected and its signer checked before CommitValidated, so a
                    // download that fails the check throws to the catch before it is committed.
                    MilelixPackageInfo package = MilelixDeskUpdater.InspectPackage(file, false, siteVersion, false);
                    string problem = UnifiedSiteUpdate.SignerProblem(package, true);
                    if (problem != null) throw new InvalidOperationException(problem);
                    acquisition.CommitValidated(true);
                    RescueAttempt attempt = RunMsi(RescueStep.OtherArchitecture, file, package.VersionText, log);
                    attempt.Folder = folder;
                    return attempt;
                }
            }
            catch (Exception error)
            {
                // RunMsi catches its own failures, so this catch covers discovery, download,
                // inspection and the signer check, reporting the base exception message.
                return new RescueAttempt { Step = RescueStep.OtherArchitecture, Reason = error.GetBaseException().Message, Folder = folder };
            }
        }

        /// Runs one MSI package for a rescue step.
        internal static RescueAttempt RunMsi(RescueStep step, string path, string version, Action<string> log)
        {
            var attempt = new RescueAttempt { Step = step, Version = version };
            // Without a log path the install still runs, with passive, no-restart arguments and no
            // MSI log.
            try { attempt.LogPath = MilelixMsiLogging.CreateLogPath(); } catch (Exception error) { log("Rescue MSI log unavailable: " + error.Message); }
            string arguments = attempt.LogPath != null ? MilelixMsiLogging.InstallArguments(path, attempt.LogPath) : "/i " + MilelixDeskUpdater.QuoteWindowsArgument(path) + " /passive /norestart";
            try
            {
                // msiexec is taken from System32 and run elevated, with a title naming the rescue
                // step.
                attempt.Code = MilelixDeskUpdater.RunElevated(NativeServerReach.System32("msiexec.exe"), arguments, 900000,
                    step == RescueStep.OtherArchitecture ? "نصب نسخهٔ ۳۲ بیتی" : "نصب دوبارهٔ نسخهٔ قبلی", log);
                // Ran is set only after RunElevated returns an exit code; if it throws, Ran is not
                // set and the base message becomes Reason.
                attempt.Ran = true;
                attempt.Success = MilelixDeskUpdater.IsSuccessfulInstallerExitCode(attempt.Code, false);
                // 3010 and 1641 are the Windows Installer exit codes for success with a restart
                // required or started.
                attempt.RestartRequired = attempt.Code == 3010 || attempt.Code == 1641;
            }
            catch (Exception error) { attempt.Reason = error.GetBaseException().Message; }
            return attempt;
        }

        /// WinVerifyTrust's answer for the file's Authenticode signature: 0 when it is valid.
        internal static int VerifyTrust(string path)
        {
            // Three unmanaged blocks are made: the path string, the file info and the trust data,
            // and the finally frees all three whatever WinVerifyTrust returns.
            IntPtr name = Marshal.StringToHGlobalUni(path);
            var file = new TrustFileInfo { Size = Marshal.SizeOf(typeof(TrustFileInfo)), FilePath = name };
            IntPtr filePtr = Marshal.AllocHGlobal(file.Size);
            // UiChoice 2 asks for no UI, UnionChoice 1 says File points at a file info block, and
            // RevocationChecks 0 skips revocation checking.
            var data = new TrustData { Size = Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, UnionChoice = 1, RevocationChecks = 0 };
            IntPtr dataPtr = Marshal.AllocHGlobal(data.Size);
            try
            {
                // The file info is copied out first because TrustData has to hold its unmanaged
                // address; false is passed since the fresh blocks hold no earlier structure to
                // free.
                Marshal.StructureToPtr(file, filePtr, false);
                data.File = filePtr;
                Marshal.StructureToPtr(data, dataPtr, false);
                // The -1 window handle asks for no interactive window; 0 means the signature is
                // valid and any other value is the provider's error code.
                return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, dataPtr);
            }
            finally { Marshal.FreeHGlobal(dataPtr); Marshal.FreeHGlobal(filePtr); Marshal.FreeHGlobal(name); }
        }

        /// The common name of the certificate that signed the file.
        internal static string SignerName(string path)
        {
            // Reads the signer certificate embedded in the file and takes its simple name; an
            // unsigned file makes CreateFromSignedFile throw to the caller.
            string subject = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)).GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrEmpty(subject) ? null : subject;
        }

        static bool FilesPresent(string folder)
        {
            // Spaces and quotes around the folder are trimmed; a folder that is blank, missing,
            // empty or unreadable counts as no files.
            try { return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder.Trim().Trim('"')) && Directory.EnumerateFileSystemEntries(folder.Trim().Trim('"')).Any(); }
            catch (Exception) { return false; }
        }

        /// Product codes Windows Installer has registered with this UpgradeCode.
        static List<string> RelatedProducts(string upgradeCode)
        {
            var codes = new List<string>();
            string upgrade = MilelixUpgradeFirst.Code(upgradeCode);
            if (upgrade == null) return codes;
            for (uint index = 0; ; index++)
            {
                // 39 characters fit a braced product code GUID of 38 characters plus its
                // terminating null.
                var product = new StringBuilder(39);
                int rc = MsiEnumRelatedProducts(upgrade, 0, index, product);
                // Indexes run from 0 upward until Windows Installer reports no more items; any
                // other error throws.
                if (rc == NoMoreItems) return codes;
                if (rc != 0) throw new Win32Exception(rc);
                codes.Add(MilelixUpgradeFirst.Code(product.ToString()));
            }
        }

        static string ProductInfo(string productCode, string property)
        {
            uint length = 512;
            var value = new StringBuilder((int)length);
            int rc = MsiGetProductInfo(productCode, property, value, ref length);
            // On MoreData, length holds the needed size without the terminating null, so one is
            // added and the call repeated; a 600-character value returns 600 and is re-read into a
            // 601-character buffer. Any other failure gives null.
            if (rc == MoreData) { length++; value = new StringBuilder((int)length); rc = MsiGetProductInfo(productCode, property, value, ref length); }
            return rc == 0 ? value.ToString() : null;
        }

        /// Rows of an MSI database query as text; a table the package lacks gives no rows.
        static List<string[]> Query(string msiPath, string sql, int columns)
        {
            var rows = new List<string[]>();
            IntPtr database, view = IntPtr.Zero;
            // A null persist argument opens the database read-only.
            int rc = MsiOpenDatabase(msiPath, IntPtr.Zero, out database);
            if (rc != 0) throw new Win32Exception(rc, "MsiOpenDatabase " + Path.GetFileName(msiPath) + ": " + new Win32Exception(rc).Message);
            try
            {
                rc = MsiDatabaseOpenView(database, sql, out view);
                // A query on a table the package lacks fails with bad query syntax, which is taken
                // as no rows.
                if (rc == BadQuerySyntax) return rows;
                if (rc != 0) throw new Win32Exception(rc);
                rc = MsiViewExecute(view, IntPtr.Zero);
                if (rc != 0) throw new Win32Exception(rc);
                IntPtr record;
                // Fetching stops at the first non-zero result; each fetched record is closed in
                // its own finally, even when reading a field throws.
                while ((rc = MsiViewFetch(view, out record)) == 0)
                {
                    try
                    {
                        var row = new string[columns];
                        for (int i = 0; i < columns; i++)
                        {
                            uint length = 256;
                            var value = new StringBuilder((int)length);
                            // Record fields are numbered from 1, so column i is field i + 1;
                            // values longer than 256 characters use the same grow-by-one retry as
                            // ProductInfo.
                            int got = MsiRecordGetString(record, (uint)(i + 1), value, ref length);
                            if (got == MoreData) { length++; value = new StringBuilder((int)length); got = MsiRecordGetString(record, (uint)(i + 1), value, ref length); }
                            if (got != 0) throw new Win32Exception(got);
                            row[i] = value.ToString();
                        }
                        rows.Add(row);
                    }
                    finally { MsiCloseHandle(record); }
                }
                // Any result but NoMoreItems ends the loop as an error rather than the end of the
                // rows.
                if (rc != NoMoreItems) throw new Win32Exception(rc);
                return rows;
            }
            finally
            {
                // view stays zero when opening it failed, so only a real view handle is closed;
                // the database handle is closed in every case.
                if (view != IntPtr.Zero) MsiCloseHandle(view);
                MsiCloseHandle(database);
            }
        }

        /// <summary>
        /// Windows error codes for no more items, more data and bad query syntax, and the state an
        /// installed product reports.
        /// </summary>
        const int NoMoreItems = 259, MoreData = 234, BadQuerySyntax = 1615, InstallStateDefault = 5;
        /// <summary>
        /// The WinVerifyTrust action for the generic Authenticode check.
        /// </summary>
        static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiOpenDatabaseW")]
        static extern int MsiOpenDatabase(string path, IntPtr persist, out IntPtr database);
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiDatabaseOpenViewW")]
        static extern int MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);
        [DllImport("msi.dll")]
        static extern int MsiViewExecute(IntPtr view, IntPtr record);
        [DllImport("msi.dll")]
        static extern int MsiViewFetch(IntPtr view, out IntPtr record);
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiRecordGetStringW")]
        static extern int MsiRecordGetString(IntPtr record, uint field, StringBuilder value, ref uint length);
        [DllImport("msi.dll")]
        static extern int MsiCloseHandle(IntPtr handle);
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiQueryProductStateW")]
        static extern int MsiQueryProductState(string product);
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiEnumRelatedProductsW")]
        static extern int MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder product);
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiGetProductInfoW")]
        static extern int MsiGetProductInfo(string product, string property, StringBuilder value, ref uint length);
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);
        [DllImport("ntdll.dll")]
        static extern int RtlGetVersion(ref OsVersionInfo info);

        /// <summary>
        /// These layouts follow the native WINTRUST_FILE_INFO, WINTRUST_DATA and RTL_OSVERSIONINFOW
        /// field order, so fields must not be reordered or removed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct TrustFileInfo { internal int Size; internal IntPtr FilePath; internal IntPtr File; internal IntPtr KnownSubject; }

        [StructLayout(LayoutKind.Sequential)]
        struct TrustData
        {
            internal int Size; internal IntPtr PolicyCallbackData; internal IntPtr SipClientData;
            internal int UiChoice; internal int RevocationChecks; internal int UnionChoice; internal IntPtr File;
            internal int StateAction; internal IntPtr StateData; internal IntPtr UrlReference;
            internal int ProviderFlags; internal int UiContext; internal IntPtr SignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OsVersionInfo
        {
            internal int Size; internal int Major; internal int Minor; internal int Build; internal int Platform;
            /// <summary>
            /// The service pack text is a 128-character array inline in the native structure, so
            /// SizeOf includes it in Size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string ServicePack;
        }
    }
}
