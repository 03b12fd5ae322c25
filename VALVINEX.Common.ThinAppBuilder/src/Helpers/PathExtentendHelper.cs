using System;
using System.Linq;
using VALVINEX.Common.ThinAppBuilder.Helpers.Constants;

namespace VALVINEX.Common.ThinAppBuilder.Helpers
{
    /// <summary>
    /// Turns a captured Windows path into the ThinApp project path below a folder macro, for
    /// example "C:\Program Files\App\a.exe" into "%ProgramFilesDir%\App\a.exe", using the map of
    /// RelativePathRepository.
    /// </summary>
    public static class PathExtentendHelper
    {
        public static string PathToRelativePath(string path)
        {
            var dublicatePath = string.Empty;
            return PathToRelativePathWithDublicate(path, ref dublicatePath);
        }

        /// <summary>
        /// Of the mapped folders that hold the path, the one with the highest rating wins (the
        /// longer one on a tie). When that folder has a second form, dublicatePath gets the path
        /// below it too. A path on no mapped folder goes below %drive_X% of its drive.
        /// </summary>
        public static string PathToRelativePathWithDublicate(string path, ref string dublicatePath)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            var folder = RelativePathRepository.DicFolders
                .Where(f => path.StartsWith(f.Key, StringComparison.OrdinalIgnoreCase)
                            && (path.Length == f.Key.Length || f.Key.EndsWith("\\") || path[f.Key.Length] == '\\'))
                .OrderByDescending(f => f.Value.Rating)
                .ThenByDescending(f => f.Key.Length)
                .FirstOrDefault();

            if (folder.Value == null)
            {
                return path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0])
                    ? Join($"%drive_{char.ToUpperInvariant(path[0])}%", path.Substring(2))
                    : path;
            }

            var rest = path.Substring(folder.Key.Length);
            if (!string.IsNullOrEmpty(folder.Value.DublicatePath))
            {
                dublicatePath = Join(folder.Value.DublicatePath, rest);
            }

            return Join(folder.Value.Value, rest);
        }

        private static string Join(string macroPath, string rest)
        {
            rest = rest.TrimStart('\\');
            return rest.Length == 0 ? macroPath : macroPath + "\\" + rest;
        }
    }
}
