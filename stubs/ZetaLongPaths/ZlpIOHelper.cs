// Stand-in for ZetaLongPaths.ZlpIOHelper: file and folder operations, handed on to System.IO.
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ZetaLongPaths
{
    public static class ZlpIOHelper
    {
        public static bool FileExists(string filePath) => File.Exists(filePath);

        public static bool DirectoryExists(string folderPath) => Directory.Exists(folderPath);

        public static void CreateDirectory(string folderPath) => Directory.CreateDirectory(folderPath);

        public static void DeleteFile(string filePath) => File.Delete(filePath);

        public static void DeleteDirectory(string folderPath, bool recursive) => Directory.Delete(folderPath, recursive);

        /// <summary>Deletes what the folder holds and keeps the folder; subfolders only when recursive.</summary>
        public static void DeleteDirectoryContents(string folderPath, bool recursive)
        {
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
            File.Copy(sourceFilePath, destinationFilePath, overwriteExisting);

        public static void MoveFile(string sourceFilePath, string destinationFilePath) => File.Move(sourceFilePath, destinationFilePath);

        public static Native.FileAttributes GetFileAttributes(string filePath) => (Native.FileAttributes)File.GetAttributes(filePath);

        public static void SetFileAttributes(string filePath, Native.FileAttributes attributes) =>
            File.SetAttributes(filePath, (FileAttributes)attributes);

        public static string ReadAllText(string filePath, Encoding encoding) => File.ReadAllText(filePath, encoding);

        public static byte[] ReadAllBytes(string filePath) => File.ReadAllBytes(filePath);

        public static ZlpFileInfo[] GetFiles(string folderPath, string pattern) =>
            Directory.GetFiles(folderPath, pattern).Select(f => new ZlpFileInfo(f)).ToArray();

        public static ZlpFileInfo[] GetFiles(string folderPath, SearchOption searchOption) =>
            Directory.GetFiles(folderPath, "*", searchOption).Select(f => new ZlpFileInfo(f)).ToArray();

        public static ZlpDirectoryInfo[] GetDirectories(string folderPath, string pattern) =>
            Directory.GetDirectories(folderPath, pattern).Select(d => new ZlpDirectoryInfo(d)).ToArray();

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
            var stream = new FileStream(filePath, mode, access, (FileShare)fileShare | FileShare.ReadWrite | FileShare.Delete);
            // the stream is only the opener: the handle lives on in the caller's FileStream
            System.GC.SuppressFinalize(stream);
            return stream.SafeFileHandle;
        }
    }
}
