using System;
using System.IO;

namespace BusinessLayer.Common.Utils
{
    public static class PathUtils
    {
        /// <summary>
        /// The path of path relative to baseFolder ("a\b.ico" for "C:\d\a\b.ico" and "C:\d");
        /// path itself when the two have no common root.
        /// </summary>
        public static string GetRelativePath(string path, string baseFolder)
        {
            string folder = baseFolder.EndsWith("\\") || baseFolder.EndsWith("/") ? baseFolder : baseFolder + "\\";
            var baseUri = new Uri(folder.Replace('/', '\\'));
            var pathUri = new Uri(path.Replace('/', '\\'));
            if (baseUri.Scheme != pathUri.Scheme)
            {
                return path;
            }

            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(pathUri).ToString()).Replace('/', '\\');
        }

        /// <summary>
        /// A rooted or UNC path unchanged; a relative one made full against defaultRoot; an empty
        /// one as defaultRoot combined with defaultRelative (the current folder without a root).
        /// </summary>
        public static string NormilizePath(string path, string defaultRelative, string defaultRoot)
        {
            bool hasRoot = !string.IsNullOrEmpty(defaultRoot) && (Path.IsPathRooted(defaultRoot) || defaultRoot.StartsWith("\\\\"));
            if (string.IsNullOrEmpty(path))
            {
                return hasRoot ? Path.Combine(defaultRoot, defaultRelative) : Environment.CurrentDirectory;
            }

            if (Path.IsPathRooted(path) || path.StartsWith("\\\\"))
            {
                return path;
            }

            return Path.GetFullPath(hasRoot ? Path.Combine(defaultRoot, path) : path);
        }
    }
}
