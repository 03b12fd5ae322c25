// Stand-in for ZetaLongPaths.ZlpDirectoryInfo: a folder path with its facts, handed on to System.IO (found whatever its letter case, as ZlpIOHelper finds paths).
using System.IO;
using System.Linq;

namespace ZetaLongPaths
{
    public class ZlpDirectoryInfo
    {
        public ZlpDirectoryInfo(string path)
        {
            OriginalPath = path;
        }

        public string OriginalPath { get; }

        public bool Exists => ZlpIOHelper.DirectoryExists(OriginalPath);

        public string FullName => Path.GetFullPath(OriginalPath);

        public string Name
        {
            get
            {
                var full = FullName;
                var root = Path.GetPathRoot(full);
                return full.Length > root.Length ? Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) : root;
            }
        }

        /// <summary>The folder above; the root is its own parent.</summary>
        public ZlpDirectoryInfo Parent => new ZlpDirectoryInfo(Path.GetDirectoryName(FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? FullName);

        public Native.FileAttributes Attributes => ZlpIOHelper.GetFileAttributes(OriginalPath);

        public void Create() => Directory.CreateDirectory(OriginalPath);

        public ZlpDirectoryInfo CreateSubdirectory(string name)
        {
            var sub = new ZlpDirectoryInfo(Path.Combine(OriginalPath, name));
            sub.Create();
            return sub;
        }

        public void Delete(bool recursive) => ZlpIOHelper.DeleteDirectory(OriginalPath, recursive);

        public ZlpFileInfo[] GetFiles() => GetFiles("*");

        public ZlpFileInfo[] GetFiles(string pattern) => ZlpIOHelper.GetFiles(OriginalPath, pattern);

        public ZlpDirectoryInfo[] GetDirectories() => ZlpIOHelper.GetDirectories(OriginalPath, "*");

        public override string ToString() => OriginalPath;
    }
}
