// Stand-in for ZetaLongPaths.ZlpIOHelper: file and folder operations, handed on to System.IO; a path finds an
// existing file or folder whatever its letter case, as on the Windows file system the library serves.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ZetaLongPaths
{
    public static class ZlpIOHelper
    {
        public static bool FileExists(string filePath) => File.Exists(Existing(filePath));

        public static bool DirectoryExists(string folderPath) => Directory.Exists(Existing(folderPath));

        public static void CreateDirectory(string folderPath) => Directory.CreateDirectory(Existing(folderPath));

        public static void DeleteFile(string filePath) => File.Delete(Existing(filePath));

        public static void DeleteDirectory(string folderPath, bool recursive) => Directory.Delete(Existing(folderPath), recursive);

        /// <summary>Deletes what the folder holds and keeps the folder; subfolders only when recursive.</summary>
        public static void DeleteDirectoryContents(string folderPath, bool recursive)
        {
            folderPath = Existing(folderPath);
            if (recursive)
            {
                foreach (var dir in Directory.GetDirectories(folderPath))
                {
                    Directory.Delete(dir, true);
                }
            }
            foreach (var file in Directory.GetFiles(folderPath))
            {
                File.Delete(file);
            }
        }

        public static void CopyFile(string sourceFilePath, string destinationFilePath, bool overwriteExisting) =>
            File.Copy(Existing(sourceFilePath), Existing(destinationFilePath), overwriteExisting);

        public static void MoveFile(string sourceFilePath, string destinationFilePath) => File.Move(Existing(sourceFilePath), Existing(destinationFilePath));

        public static Native.FileAttributes GetFileAttributes(string filePath) => (Native.FileAttributes)File.GetAttributes(Existing(filePath));

        public static void SetFileAttributes(string filePath, Native.FileAttributes attributes) =>
            File.SetAttributes(Existing(filePath), (FileAttributes)attributes);

        public static string ReadAllText(string filePath, Encoding encoding) => File.ReadAllText(Existing(filePath), encoding);

        public static byte[] ReadAllBytes(string filePath) => File.ReadAllBytes(Existing(filePath));

        public static ZlpFileInfo[] GetFiles(string folderPath, string pattern) =>
            Directory.GetFiles(Existing(folderPath), pattern).Select(f => new ZlpFileInfo(f)).ToArray();

        public static ZlpFileInfo[] GetFiles(string folderPath, SearchOption searchOption) =>
            Directory.GetFiles(Existing(folderPath), "*", searchOption).Select(f => new ZlpFileInfo(f)).ToArray();

        public static ZlpDirectoryInfo[] GetDirectories(string folderPath, string pattern) =>
            Directory.GetDirectories(Existing(folderPath), pattern).Select(d => new ZlpDirectoryInfo(d)).ToArray();

        /// <summary>Opens the file and hands its handle to the caller, who wraps it in a FileStream and closes it.</summary>
        public static SafeFileHandle CreateFileHandle(string filePath, Native.CreationDisposition creationDisposition,
            Native.FileAccess fileAccess, Native.FileShare fileShare)
        {
            var mode = creationDisposition == Native.CreationDisposition.CreateAlways ? FileMode.Create
                : creationDisposition == Native.CreationDisposition.OpenAlways ? FileMode.OpenOrCreate
                : FileMode.Open;
            var access = (fileAccess & Native.FileAccess.GenericRead) != 0
                ? ((fileAccess & Native.FileAccess.GenericWrite) != 0 ? FileAccess.ReadWrite : FileAccess.Read)
                : FileAccess.Write;
            var stream = new FileStream(Existing(filePath), mode, access, (FileShare)fileShare | FileShare.ReadWrite | FileShare.Delete);
            // the stream is only the opener: the handle lives on in the caller's FileStream
            System.GC.SuppressFinalize(stream);
            return stream.SafeFileHandle;
        }

        /// <summary>
        /// The path as it stands where it exists; else, where the file system tells letter case apart, each name
        /// of it matched to an existing entry of any case (the names from the first unmatched one on kept as given).
        /// </summary>
        internal static string Existing(string path)
        {
            if (string.IsNullOrEmpty(path) || Path.DirectorySeparatorChar == '\\' || File.Exists(path) || Directory.Exists(path))
            {
                return path;
            }
            var names = Path.GetFullPath(path.Replace('\\', '/')).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var found = "/";
            var matched = false;
            for (var i = 0; i < names.Length; i++)
            {
                var next = Path.Combine(found, names[i]);
                if (!File.Exists(next) && !Directory.Exists(next))
                {
                    var match = Entries(found).FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), names[i], StringComparison.OrdinalIgnoreCase));
                    if (match == null)
                    {
                        return matched ? Path.Combine(found, string.Join("/", names, i, names.Length - i)) : path;
                    }
                    next = match;
                    matched = true;
                }
                found = next;
            }
            return found;
        }

        /// <summary>What the folder holds; nothing where it can't be read.</summary>
        private static string[] Entries(string folder)
        {
            try
            {
                return Directory.GetFileSystemEntries(folder);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new string[0];
            }
        }
    }
}
