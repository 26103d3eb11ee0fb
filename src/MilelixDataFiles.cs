using System;
using System.Collections.Generic;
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
            throw new NotImplementedException();
        }

        /// The MilelixDesk data folders on this machine.
        internal static List<MilelixDataRoot> Roots()
        {
            throw new NotImplementedException();
        }

        /// Creates a new folder only this user and administrators can open, and returns its path.
        internal static string NewPrivateFolder(string name)
        {
            throw new NotImplementedException();
        }

        /// Same, for the user with the given SID (null: the current user).
        internal static string NewPrivateFolder(string name, string userSid)
        {
            throw new NotImplementedException();
        }
    }
}
