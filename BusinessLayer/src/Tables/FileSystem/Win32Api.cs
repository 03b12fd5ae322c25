using System;
using System.IO;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// What the file tables read from a file itself: the machine a PE image is built for, and
    /// the icon a file (or the target of a shortcut) shows.
    /// </summary>
    internal static class Win32Api
    {
        public enum MachineType : ushort
        {
            IMAGE_FILE_MACHINE_UNKNOWN = 0x0,
            IMAGE_FILE_MACHINE_I386 = 0x14c,
            IMAGE_FILE_MACHINE_IA64 = 0x200,
            IMAGE_FILE_MACHINE_AMD64 = 0x8664
        }

        /// <summary>
        /// Reads the Machine field of the COFF header; UNKNOWN for a file that is no PE image.
        /// </summary>
        public static MachineType GetDllMachineType(string path)
        {
            using (var reader = new BinaryReader(System.IO.File.OpenRead(path)))
            {
                if (reader.BaseStream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D)
                    return MachineType.IMAGE_FILE_MACHINE_UNKNOWN;
                reader.BaseStream.Position = 0x3C;
                var peOffset = reader.ReadInt32();
                if (peOffset < 0 || peOffset + 6 > reader.BaseStream.Length)
                    return MachineType.IMAGE_FILE_MACHINE_UNKNOWN;
                reader.BaseStream.Position = peOffset;
                return reader.ReadUInt32() == 0x4550 ? (MachineType)reader.ReadUInt16() : MachineType.IMAGE_FILE_MACHINE_UNKNOWN;
            }
        }

        /// <summary>
        /// Saves the icon the file shows as an .ico file; false when there is none.
        /// </summary>
        public static bool ShortcutIconGet(string path, string iconPath)
        {
            try
            {
                using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(path))
                using (var stream = System.IO.File.Create(iconPath))
                {
                    icon.Save(stream);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
