using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaVia
{
    /// What a clean reinstall removes: the program folders of the old installations.
    internal static class MilelixCleanInstall
    {
        /// The folders that belong to the given installations.
        internal static List<string> RemovalRoots(IEnumerable<MilelixInstallationInfo> installations)
        {
            // The recorded install folder, else the folder of a non-MSI uninstaller; each folder once.
            List<string> roots = new List<string>();
            foreach (MilelixInstallationInfo installation in installations ?? Enumerable.Empty<MilelixInstallationInfo>())
            {
                if (installation == null) continue;
                string folder = Folder(installation.InstallLocation);
                if (folder == null)
                {
                    string arguments;
                    string program = ProgramOf(installation.UninstallString, out arguments);
                    if (program != null && !Path.GetFileName(program).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)) { folder = Folder(Path.GetDirectoryName(program)); }
                }
                if (folder != null && !roots.Any(r => MilelixUpgradeFirst.SameFolder(r, folder))) { roots.Add(folder); }
            }
            return roots;
        }

        /// Whether path lies inside folder (or is it); quotes, slash direction and case are evened out.
        internal static bool Under(string path, string folder)
        {
            string p = Folder(path), f = Folder(folder);
            if (p == null || f == null) return false;
            p = p.Replace('/', '\\'); f = f.Replace('/', '\\');
            return p.Equals(f, StringComparison.OrdinalIgnoreCase) || p.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// The program file of a command line (quoted, or unquoted up to ".exe"), null when there is none.
        internal static string ProgramOf(string commandLine, out string arguments)
        {
            arguments = "";
            string text = (commandLine ?? "").Trim();
            if (text.Length == 0) return null;
            int end;
            string program;
            if (text[0] == '"')
            {
                end = text.IndexOf('"', 1);
                if (end < 0) return null;
                program = text.Substring(1, end - 1);
                end++;
            }
            else
            {
                // An unquoted path may hold spaces ("C:\Program Files\..."), so it runs to ".exe".
                int exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                end = exe >= 0 ? exe + 4 : (text.IndexOf(' ') < 0 ? text.Length : text.IndexOf(' '));
                program = text.Substring(0, end);
            }
            arguments = text.Substring(end).Trim();
            return program.Trim().Length == 0 ? null : program.Trim();
        }

        static string Folder(string path)
        {
            string folder = (path ?? "").Trim().Trim('"').TrimEnd('\\', '/');
            return folder.Length == 0 ? null : folder;
        }
    }
}
