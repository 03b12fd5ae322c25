// Stands in for the shell's link object (shell32.dll, CLSID 00021401-0000-0000-C000-000000000046) and its
// IShellLinkW interface, which COM cannot create under Mono: reads the .lnk file format itself.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Shell32
{
    /// <summary>IShellLinkW, the members that are called; _VtblGap keeps the others' slots.</summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
        void _VtblGap1_2();
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void _VtblGap2_1();
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void _VtblGap3_1();
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void _VtblGap4_1();
        void GetHotkey(out short pwHotkey);
        void _VtblGap5_1();
        void GetShowCmd(out int piShowCmd);
        void _VtblGap6_1();
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
    }

    /// <summary>Reads a .lnk file (MS-SHLLINK): header, LinkInfo local base path, StringData.</summary>
    public class ShellLinkFile : IShellLinkW, IPersistFile
    {
        private const int HasLinkTargetIDList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8,
            HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;

        private string target = "", description = "", workingDirectory = "", arguments = "", iconLocation = "";
        private int iconIndex, showCommand;
        private short hotkey;

        /// <summary>
        /// dwMode is ignored. A link whose target is held only in the ID list, or only as a network
        /// path, gives an empty path here, whereas the shell's object resolves those to a path.
        /// </summary>
        public void Load(string pszFileName, int dwMode)
        {
            using (var reader = new BinaryReader(File.OpenRead(pszFileName)))
            {
                if (reader.ReadInt32() != 0x4C)
                    throw new COMException("Not a shell link file: " + pszFileName, unchecked((int)0x80004005));
                reader.ReadBytes(16);
                var flags = reader.ReadInt32();
                reader.ReadBytes(32);
                iconIndex = reader.ReadInt32();
                showCommand = reader.ReadInt32();
                hotkey = reader.ReadInt16();
                reader.ReadBytes(10);
                if ((flags & HasLinkTargetIDList) != 0)
                    reader.ReadBytes(reader.ReadUInt16());
                if ((flags & HasLinkInfo) != 0)
                    target = ReadLinkInfo(reader.ReadBytes(reader.ReadInt32() - 4));
                var unicode = (flags & IsUnicode) != 0;
                if ((flags & HasName) != 0) description = ReadString(reader, unicode);
                if ((flags & HasRelativePath) != 0) ReadString(reader, unicode);
                if ((flags & HasWorkingDir) != 0) workingDirectory = ReadString(reader, unicode);
                if ((flags & HasArguments) != 0) arguments = ReadString(reader, unicode);
                if ((flags & HasIconLocation) != 0) iconLocation = ReadString(reader, unicode);
            }
        }

        /// <summary>LinkInfo after its size field (offsets count from the size field): local base path plus common path suffix.</summary>
        private static string ReadLinkInfo(byte[] info)
        {
            var headerSize = BitConverter.ToInt32(info, 0);
            if ((BitConverter.ToInt32(info, 4) & 1) == 0)
                return "";
            if (headerSize >= 0x24)
                return ReadZ(info, BitConverter.ToInt32(info, 24) - 4, true) + ReadZ(info, BitConverter.ToInt32(info, 28) - 4, true);
            return ReadZ(info, BitConverter.ToInt32(info, 12) - 4, false) + ReadZ(info, BitConverter.ToInt32(info, 20) - 4, false);
        }

        private static string ReadZ(byte[] data, int offset, bool unicode)
        {
            var end = offset;
            while (end < data.Length && (data[end] != 0 || unicode && end + 1 < data.Length && data[end + 1] != 0))
                end += unicode ? 2 : 1;
            return unicode ? Encoding.Unicode.GetString(data, offset, end - offset) : Encoding.Default.GetString(data, offset, end - offset);
        }

        private static string ReadString(BinaryReader reader, bool unicode)
        {
            var count = reader.ReadUInt16();
            return unicode ? Encoding.Unicode.GetString(reader.ReadBytes(count * 2)) : Encoding.Default.GetString(reader.ReadBytes(count));
        }

        /// <summary>
        /// cch, pfd and fFlags are ignored, and the text is appended to whatever the builder
        /// already holds. The shell instead writes at most cch characters from the start, fills the
        /// find data at pfd and shapes the path by fFlags.
        /// </summary>
        public void GetPath(StringBuilder pszFile, int cch, IntPtr pfd, int fFlags) { pszFile.Append(target); }
        public void GetDescription(StringBuilder pszName, int cch) { pszName.Append(description); }
        public void GetWorkingDirectory(StringBuilder pszDir, int cch) { pszDir.Append(workingDirectory); }
        public void GetArguments(StringBuilder pszArgs, int cch) { pszArgs.Append(arguments); }
        public void GetHotkey(out short pwHotkey) { pwHotkey = hotkey; }
        public void GetShowCmd(out int piShowCmd) { piShowCmd = showCommand; }
        public void GetIconLocation(StringBuilder pszIconPath, int cch, out int piIcon) { pszIconPath.Append(iconLocation); piIcon = iconIndex; }

        void IShellLinkW._VtblGap1_2() { }
        void IShellLinkW._VtblGap2_1() { }
        void IShellLinkW._VtblGap3_1() { }
        void IShellLinkW._VtblGap4_1() { }
        void IShellLinkW._VtblGap5_1() { }
        void IShellLinkW._VtblGap6_1() { }
        /// <summary>
        /// The shell's link object implements these IPersistFile members, but this stub throws
        /// NotSupportedException.
        /// </summary>
        void IPersistFile.GetClassID(out Guid pClassID) { throw new NotSupportedException(); }
        int IPersistFile.IsDirty() { throw new NotSupportedException(); }
        void IPersistFile.Save(string pszFileName, bool fRemember) { throw new NotSupportedException(); }
        void IPersistFile.SaveCompleted(string pszFileName) { throw new NotSupportedException(); }
        void IPersistFile.GetCurFile(out string ppszFileName) { throw new NotSupportedException(); }
    }
}
