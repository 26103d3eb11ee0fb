using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PrilaVia
{
    /// The user's MilelixDesk data folders, private work folders of this tool, and the same-user check.
    internal static class MilelixDataFiles
    {
        /// The SID of the account this process runs as.
        internal static string CurrentSid()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return identity.User.Value;
            }
        }

        /// Throws when the given SID is not the account this process runs as.
        internal static void RequireSameUser(string sid)
        {
            if (!string.Equals((sid ?? "").Trim(), CurrentSid(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("دسترسی مدیر با حساب کاربری دیگری داده شد؛ این ابزار فقط برای همان کاربری کار می‌کند که آن را باز کرده است. ابزار را با همان حساب کاربری دوباره اجرا کنید.");
            }
        }

        /// Throws when the path is not a plain file (for example a link or a reparse point).
        internal static void RequirePlainPath(string path)
        {
            // The file and every folder above it are checked: a junction higher up redirects the
            // write just as well as a link on the file itself.
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if (!File.Exists(current) && !Directory.Exists(current)) continue;
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("مسیر «" + current + "» پیوند یا نقطهٔ اتصال است؛ روی آن چیزی نوشته یا پاک نمی‌شود.");
                }
            }
        }

        /// The tool's own data folder (backups, pending markers, work folders).
        internal static string ToolFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Milelix", "Unified"); }
        }

        /// The subfolders of a data folder that hold the app's config files and its logs.
        internal const string ConfigSubfolder = "config", LogSubfolder = "log";

        /// The app's data folder inside a roaming AppData folder.
        internal static string DataFolder(string roaming)
        {
            return Path.Combine(roaming, UnifiedInstalled.AppName);
        }

        /// The roaming AppData folders of the service's profiles, none when Windows' folder is not
        /// known: [0] LocalService's (where the installed service keeps its config), [1] the system
        /// profile (the older location), [2] the system profile's 32-bit copy under SysWOW64.
        internal static string[] ServiceRoamingFolders()
        {
            string windows = Environment.GetEnvironmentVariable("SystemRoot");
            if (string.IsNullOrEmpty(windows)) windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(windows)) return new string[0];
            // A 32-bit process sees SysWOW64 through "System32"; "Sysnative" is the real one.
            string system32 = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
            return new[]
            {
                Path.Combine(windows, "ServiceProfiles", "LocalService", "AppData", "Roaming"),
                Path.Combine(windows, system32, "config", "systemprofile", "AppData", "Roaming"),
                Path.Combine(windows, "SysWOW64", "config", "systemprofile", "AppData", "Roaming")
            };
        }

        /// The user's folder of install work kept between runs (installer cache, previous packages, update logs).
        internal static string DiagnosticFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MilelixDesk-Diagnostic"); }
        }

        /// Where this tool's run reports, report packages and tool-update log go.
        internal static string ReportsFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "Reports"); }
        }

        /// The MilelixDesk data folders on this machine.
        internal static List<MilelixDataRoot> Roots()
        {
            // Roaming-0 is the service's profile (where the installed service keeps its config),
            // Roaming-1 the older system-profile location, User the account running this tool.
            // A base folder Windows does not name gives no root rather than a relative path.
            List<MilelixDataRoot> roots = new List<MilelixDataRoot>();
            string[] service = ServiceRoamingFolders();
            string user = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (service.Length > 0)
            {
                roots.Add(new MilelixDataRoot { Key = "Roaming-0", Path = DataFolder(service[0]) });
                roots.Add(new MilelixDataRoot { Key = "Roaming-1", Path = DataFolder(service[1]) });
            }
            if (!string.IsNullOrEmpty(user)) { roots.Add(new MilelixDataRoot { Key = "User", Path = DataFolder(user) }); }
            return roots;
        }

        /// The app's log folders: the one of each data folder, then the one beside each config file found.
        internal static List<string> LogFolders(Action<string> log)
        {
            List<string> folders = new List<string>();
            try { folders.AddRange(Roots().Select(r => Path.Combine(r.Path, LogSubfolder))); }
            catch (Exception ex) { log("App data folders: " + ex.GetBaseException().Message); }
            try { folders.AddRange(MilelixAppConfig.SystemLocations().Select(l => Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(l.Path)), LogSubfolder))); }
            catch (Exception ex) { log("App config folders: " + ex.GetBaseException().Message); }
            return folders.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// Creates a new folder only this user and administrators can open, and returns its path.
        internal static string NewPrivateFolder(string name)
        {
            return NewPrivateFolder(name, null);
        }

        /// Same, for the user with the given SID (null: the current user).
        internal static string NewPrivateFolder(string name, string userSid)
        {
            // Inheritance from the parent is cut, so only SYSTEM, Administrators and the user
            // hold the folder; the ACL is given at creation, never added afterwards.
            DirectorySecurity security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            List<string> sids = new List<string> { "S-1-5-18", "S-1-5-32-544" };
            string user = userSid;
            // This tool runs elevated, so the current user also reaches the folder through
            // Administrators when its own account cannot be named here.
            if (user == null) { try { user = CurrentSid(); } catch (Exception) { } }
            if (!string.IsNullOrWhiteSpace(user)) { sids.Add(user.Trim()); }
            foreach (string sid in sids)
            {
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            }
            Directory.CreateDirectory(ToolFolder);
            string stamp = name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            // A folder made earlier in the same second is never reused: the next free number is.
            string path = Path.Combine(ToolFolder, stamp);
            for (int n = 2; Directory.Exists(path); n++) { path = Path.Combine(ToolFolder, stamp + "-" + n); }
            Directory.CreateDirectory(path, security);
            return path;
        }
    }
}
