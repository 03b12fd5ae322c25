using System;
using System.Linq;
using BusinessLayer.Configurations;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Names and the recent-projects list of the generator's screens.
    /// </summary>
    public static class Helper
    {
        private const int RecentProjectsCount = 10;

        /// <summary>
        /// The name itself when the folder holds no folder or file (name + extension) of that name,
        /// else the name with the first free number added: "App", "App1", "App2", ...
        /// </summary>
        public static string DefaultNotExistingName(string folder, string name, string extension = null)
        {
            string candidate = name;
            for (int i = 1; ZlpIOHelper.DirectoryExists(ZlpPathHelper.Combine(folder, candidate)) ||
                            ZlpIOHelper.FileExists(ZlpPathHelper.Combine(folder, candidate + extension)); i++)
            {
                candidate = name + i;
            }
            return candidate;
        }

        /// <summary>
        /// Puts the project last (newest) in the recent list (LastTenSnaps, oldest first), keeping
        /// the ten newest, and saves the per-user settings.
        /// </summary>
        public static void SetNewestPathOfDiffFileOnTop(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            var paths = (GeneralConfiguration.LastTenSnaps ?? string.Empty).Split(';')
                .Where(p => p.Length > 0 && !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).ToList();
            paths.Add(path);
            GeneralConfiguration.LastTenSnaps = string.Join(";", paths.Skip(Math.Max(0, paths.Count - RecentProjectsCount)));
            GeneralConfiguration.SavePerUserConfig();
        }

        public static string GetDefaultSnapshotName()
        {
            return "Snapshot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }

        public static void DeleteFile(string path)
        {
            if (ZlpIOHelper.FileExists(path))
            {
                ZlpIOHelper.DeleteFile(path);
            }
        }
    }
}
