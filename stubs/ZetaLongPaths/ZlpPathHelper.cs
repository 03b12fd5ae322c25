// Stand-in for ZetaLongPaths.ZlpPathHelper: path-string helpers, handed on to System.IO.Path.
using System;
using System.IO;

namespace ZetaLongPaths
{
    public static class ZlpPathHelper
    {
        public static readonly char DirectorySeparatorChar = Path.DirectorySeparatorChar;

        /// <summary>
        /// On Windows the library joins with '\'; here a first path holding '\' or a drive letter
        /// is joined and all its '/' turned to '\', while any other first path is joined with the
        /// host's separator, which is '/' off Windows.
        /// </summary>
        public static string Combine(params string[] paths) => IsWindowsPath(paths[0]) ? Path.Combine(paths).Replace('/', '\\') : Path.Combine(paths);

        private static bool IsWindowsPath(string path) => path != null && (path.Contains("\\") || path.Length > 1 && path[1] == ':');

        public static ZlpDirectoryInfo CombineDirectory(params string[] paths) => new ZlpDirectoryInfo(Path.Combine(paths));

        public static string GetDirectoryPathNameFromFilePath(string filePath) => IsWindowsPath(filePath) ? Path.GetDirectoryName(filePath)?.Replace('/', '\\') : Path.GetDirectoryName(filePath);

        /// <summary>The last name in the path (for "C:\A\B" that is "B").</summary>
        public static string GetDirectoryNameOnlyFromFilePath(string path) =>
            Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        public static string GetFileNameFromFilePath(string filePath) => Path.GetFileName(filePath);

        public static string GetFileNameWithoutExtension(string filePath) => Path.GetFileNameWithoutExtension(filePath);

        public static string GetExtension(string filePath) => Path.GetExtension(filePath);

        public static string ChangeExtension(string filePath, string extension) => Path.ChangeExtension(filePath, extension);

        public static string GetFullPath(string path) => Path.GetFullPath(path);

        public static string GetPathRoot(string path) => Path.GetPathRoot(path);

        public static bool AreSameFolders(string folder1, string folder2)
        {
            if (folder1 == null || folder2 == null)
            {
                return folder1 == folder2;
            }
            return string.Equals(Normalize(folder1), Normalize(folder2), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The path of <paramref name="path"/> seen from the folder <paramref name="baseFolder"/>.</summary>
        public static string GetRelativePath(string baseFolder, string path)
        {
            var baseUri = new Uri(Normalize(baseFolder) + Path.DirectorySeparatorChar);
            var relative = Uri.UnescapeDataString(baseUri.MakeRelativeUri(new Uri(Path.GetFullPath(path))).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>Gives the path one leading separator (setBackSlash) or none.</summary>
        public static string SetBackSlashBegin(string path, bool setBackSlash)
        {
            var trimmed = (path ?? string.Empty).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return setBackSlash ? Path.DirectorySeparatorChar + trimmed : trimmed;
        }

        private static string Normalize(string folder) =>
            Path.GetFullPath(folder.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
