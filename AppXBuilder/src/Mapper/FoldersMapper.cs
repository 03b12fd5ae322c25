using System;
using System.Collections.Generic;
using System.Linq;
using BusinessLayer;
using ZetaLongPaths;

namespace AppXBuilder.Mapper
{
    /// <summary>
    /// Maps a captured path to its place in the package: the application root folder to the
    /// package root, a known Windows folder to its VFS folder (VFS\ProgramFilesX86 …), any other
    /// path on a drive to VFS\AppVPackageDrive.
    /// </summary>
    public class FoldersMapper
    {
        private const string Vfs = "VFS";
        private const string PackageDrive = "AppVPackageDrive";

        private readonly string appRootFolder;
        private readonly string projectFolder;

        /// <summary>
        /// Known folder path and VFS folder name, longest path first so that a folder inside
        /// another one (Common Files in Program Files, System32 in Windows) wins.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> knownFolders;

        public FoldersMapper(string appRootFolder, string projectFolder, MachineArchitecture architecture)
        {
            this.appRootFolder = appRootFolder.TrimEnd('\\');
            this.projectFolder = projectFolder;

            // The folders of the captured (Windows) machine: from its environment where set,
            // else the Windows defaults. A 32-bit capture has its 32-bit folders at the native places.
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            string windows = Environment.GetEnvironmentVariable("SystemRoot") ?? systemDrive + @"\Windows";
            string programFiles = systemDrive + @"\Program Files";
            string programFilesX86 = systemDrive + @"\Program Files (x86)";
            bool is64 = architecture == MachineArchitecture.x64;

            var folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { windows, "Windows" },
                { windows + @"\Fonts", "Fonts" },
                { windows + @"\System32", is64 ? "SystemX64" : "SystemX86" },
                { programFiles, is64 ? "ProgramFilesX64" : "ProgramFilesX86" },
                { programFiles + @"\Common Files", is64 ? "ProgramFilesCommonX64" : "ProgramFilesCommonX86" },
                { Environment.GetEnvironmentVariable("ProgramData") ?? systemDrive + @"\ProgramData", "Common AppData" }
            };
            if (is64)
            {
                folders.Add(windows + @"\SysWOW64", "SystemX86");
                folders.Add(programFilesX86, "ProgramFilesX86");
                folders.Add(programFilesX86 + @"\Common Files", "ProgramFilesCommonX86");
            }

            foreach (var profileFolder in new[] { "LOCALAPPDATA", "APPDATA" })
            {
                string path = Environment.GetEnvironmentVariable(profileFolder);
                if (!string.IsNullOrEmpty(path))
                {
                    folders[path.TrimEnd('\\')] = profileFolder == "APPDATA" ? "AppData" : "Local AppData";
                }
            }

            knownFolders = folders.OrderByDescending(f => f.Key.Length).ToList();
        }

        /// <summary>
        /// The package path of a captured file or folder, e.g. C:\Program Files (x86)\App\a.exe
        /// in an x64 capture gives &lt;project&gt;\VFS\ProgramFilesX86\App\a.exe.
        /// </summary>
        public string MapFolderPath(string path)
        {
            string relative;
            if (TryGetRelativePath(path, appRootFolder, out relative))
            {
                return ZlpPathHelper.Combine(projectFolder, relative);
            }

            foreach (var knownFolder in knownFolders)
            {
                if (TryGetRelativePath(path, knownFolder.Key, out relative))
                {
                    return ZlpPathHelper.Combine(projectFolder, Vfs, knownFolder.Value, relative);
                }
            }

            // Other paths keep their place below the drive root: C:\Tools\x gives VFS\AppVPackageDrive\Tools\x.
            int driveEnd = path.IndexOf(':');
            relative = path.Substring(driveEnd + 1).TrimStart('\\');
            return ZlpPathHelper.Combine(projectFolder, Vfs, PackageDrive, relative);
        }

        private static bool TryGetRelativePath(string path, string folder, out string relative)
        {
            relative = null;
            if (path.Equals(folder, StringComparison.OrdinalIgnoreCase))
            {
                relative = string.Empty;
            }
            else if (path.StartsWith(folder + @"\", StringComparison.OrdinalIgnoreCase))
            {
                relative = path.Substring(folder.Length + 1);
            }

            return relative != null;
        }
    }
}
