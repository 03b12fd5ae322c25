using System;
using System.Runtime.InteropServices;
using SystemMonitoring.Common;

namespace SystemMonitoring.FilesystemMonitoring
{
    /// <summary>
    /// File changes as the msigfsm filter reports them: created (did not exist), modified, deleted,
    /// renamed.
    /// </summary>
    public enum FileOperation
    {
        Created = 1,
        Modified = 2,
        Deleted = 3,
        Renamed = 4
    }

    /// <summary>
    /// One file or folder change. In the driver's buffer a record is six 32-bit fields (record size,
    /// operation, is-directory, byte lengths of path, new path and copy name) followed by the UTF-16
    /// path, the new path of a rename and the name under which the driver kept the original of an
    /// ini file in IniFilesPath before its first change.
    /// </summary>
    public class FilesystemEvent : MonitoringEvent
    {
        private const int HeaderSize = 24;

        public FileOperation Operation { get; private set; }
        public bool IsDirectory { get; private set; }
        public string Path { get; private set; }
        public string NewPath { get; private set; }
        public string CopyName { get; private set; }

        /// <summary>Reads the record at data + processed and moves processed past it; false for an unknown operation</summary>
        public bool GetFromData(IntPtr data, ref uint processed)
        {
            IntPtr record = IntPtr.Add(data, (int)processed);
            int size = Marshal.ReadInt32(record, 0);
            int pathLength = Marshal.ReadInt32(record, 12);
            int newPathLength = Marshal.ReadInt32(record, 16);
            int copyNameLength = Marshal.ReadInt32(record, 20);
            if (size < HeaderSize + pathLength + newPathLength + copyNameLength)
            {
                throw new SystemMonitoringException("Broken file event record");
            }
            processed += (uint)size;

            Operation = (FileOperation)Marshal.ReadInt32(record, 4);
            IsDirectory = Marshal.ReadInt32(record, 8) != 0;
            Path = Marshal.PtrToStringUni(IntPtr.Add(record, HeaderSize), pathLength / 2);
            NewPath = Marshal.PtrToStringUni(IntPtr.Add(record, HeaderSize + pathLength), newPathLength / 2);
            CopyName = copyNameLength == 0 ? null : Marshal.PtrToStringUni(IntPtr.Add(record, HeaderSize + pathLength + newPathLength), copyNameLength / 2);
            return Path.Length > 0 && Enum.IsDefined(typeof(FileOperation), Operation);
        }

        public override void ApplyTo(DiffFileData diff)
        {
            switch (Operation)
            {
                case FileOperation.Created:
                    diff.FileChanged(Path, ChangeState.Added, IsDirectory, null);
                    break;
                case FileOperation.Modified:
                    diff.FileChanged(Path, ChangeState.Changed, IsDirectory, CopyName);
                    break;
                case FileOperation.Deleted:
                    diff.FileChanged(Path, ChangeState.Removed, IsDirectory, null);
                    break;
                case FileOperation.Renamed:
                    diff.FileChanged(Path, ChangeState.Removed, IsDirectory, null);
                    diff.FileChanged(NewPath, ChangeState.Added, IsDirectory, null);
                    break;
            }
        }

        public override string ToString()
        {
            return Operation + " " + Path + (string.IsNullOrEmpty(NewPath) ? string.Empty : " -> " + NewPath);
        }
    }
}
