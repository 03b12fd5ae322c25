// Stand-in for TAFactory.IconPack.IconHelper (ExtractAllIcons): icon extraction from a file through the shell's
// ExtractIconEx; where shell32 is missing (Mono), the file's own or associated icon through System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace TAFactory.IconPack
{
    public static class IconHelper
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int ExtractIconEx(string file, int index, IntPtr[] large, IntPtr[] small, int count);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>Every icon the file (exe, dll, ico) holds, in file order.</summary>
        public static List<Icon> ExtractAllIcons(string fileName)
        {
            var icons = new List<Icon>();
            int count;
            try
            {
                count = ExtractIconEx(fileName, -1, null, null, 0);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                icons.Add(Path.GetExtension(fileName).Equals(".ico", StringComparison.OrdinalIgnoreCase)
                    ? new Icon(fileName) : Icon.ExtractAssociatedIcon(fileName));
                return icons;
            }

            var handle = new IntPtr[1];
            for (var i = 0; i < count; i++)
            {
                if (ExtractIconEx(fileName, i, handle, null, 1) > 0 && handle[0] != IntPtr.Zero)
                {
                    icons.Add((Icon)Icon.FromHandle(handle[0]).Clone());
                    DestroyIcon(handle[0]);
                }
            }

            return icons;
        }
    }
}
