// Stand-in for ZetaLongPaths (namespace ZetaLongPaths.Native): the Win32 flag values that CreateHandle/CreateFileHandle take.
using System;

namespace ZetaLongPaths.Native
{
    public enum CreationDisposition : uint
    {
        CreateAlways = 2,
        OpenExisting = 3,
        OpenAlways = 4
    }

    [Flags]
    public enum FileAccess : uint
    {
        GenericRead = 0x80000000,
        GenericWrite = 0x40000000
    }

    [Flags]
    public enum FileShare : uint
    {
        None = 0,
        Read = 1,
        Write = 2
    }

    /// <summary>Same values as System.IO.FileAttributes (the Win32 attribute bits).</summary>
    [Flags]
    public enum FileAttributes
    {
        ReadOnly = 0x1,
        Hidden = 0x2,
        System = 0x4,
        Directory = 0x10,
        Archive = 0x20,
        Normal = 0x80,
        ReparsePoint = 0x400
    }
}
