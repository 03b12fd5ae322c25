// Stand-in for ZetaLongPaths.ZlpFileInfo: a file path with its facts, handed on to System.IO.FileInfo (found whatever its letter case, as ZlpIOHelper finds paths).
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace ZetaLongPaths
{
    public class ZlpFileInfo
    {
        public ZlpFileInfo(string path)
        {
            OriginalPath = path;
        }

        public string OriginalPath { get; }

        private FileInfo Info => new FileInfo(ZlpIOHelper.Existing(OriginalPath));

        public bool Exists => File.Exists(ZlpIOHelper.Existing(OriginalPath));

        public long Length => Info.Length;

        public string Name => Path.GetFileName(OriginalPath);

        public string NameWithoutExtension => Path.GetFileNameWithoutExtension(OriginalPath);

        public string FullName => Path.GetFullPath(OriginalPath);

        public string Extension => Path.GetExtension(OriginalPath);

        public DateTime LastWriteTime => File.GetLastWriteTime(ZlpIOHelper.Existing(OriginalPath));

        public string DirectoryName => ZlpPathHelper.GetDirectoryPathNameFromFilePath(OriginalPath);

        public ZlpDirectoryInfo Directory => new ZlpDirectoryInfo(DirectoryName);

        public void Delete() => File.Delete(ZlpIOHelper.Existing(OriginalPath));

        public void CopyTo(string destinationFilePath, bool overwriteExisting) => ZlpIOHelper.CopyFile(OriginalPath, destinationFilePath, overwriteExisting);

        public void MoveTo(string destinationFilePath) => ZlpIOHelper.MoveFile(OriginalPath, destinationFilePath);

        public FileStream OpenCreate() => new FileStream(OriginalPath, FileMode.Create, FileAccess.ReadWrite);

        /// <summary>Creates the file when missing, else sets its last write time to now.</summary>
        public void Touch()
        {
            if (Exists)
            {
                File.SetLastWriteTime(ZlpIOHelper.Existing(OriginalPath), DateTime.Now);
            }
            else
            {
                File.WriteAllBytes(OriginalPath, new byte[0]);
            }
        }

        public SafeFileHandle CreateHandle(Native.CreationDisposition creationDisposition, Native.FileAccess fileAccess, Native.FileShare fileShare) =>
            ZlpIOHelper.CreateFileHandle(OriginalPath, creationDisposition, fileAccess, fileShare);

        public override string ToString() => OriginalPath;
    }
}
