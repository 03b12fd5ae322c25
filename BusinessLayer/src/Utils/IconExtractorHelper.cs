using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace BusinessLayer.Helpers
{
    /// <summary>
    /// Icons of a file (exe, dll, ico) through the shell's ExtractIconEx; where shell32 is missing
    /// (Mono), an .ico file gives its own icon and other files their associated one.
    /// </summary>
    public static class IconExtractorHelper
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int ExtractIconEx(string file, int index, IntPtr[] large, IntPtr[] small, int count);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        public static int GetIconsCountFromFile(string fileName)
        {
            try
            {
                return ExtractIconEx(fileName, -1, null, null, 0);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return File.Exists(fileName) ? 1 : 0;
            }
        }

        /// <summary>
        /// Saves the large icon at the index as an .ico file.
        /// </summary>
        public static void ExtractBestFitIconAndSaveToFile(int index, string fileName, string targetFile)
        {
            Icon icon;
            try
            {
                var large = new IntPtr[1];
                if (ExtractIconEx(fileName, index, large, null, 1) < 1 || large[0] == IntPtr.Zero)
                {
                    throw new InvalidOperationException("No icon " + index + " in " + fileName);
                }
                icon = (Icon)Icon.FromHandle(large[0]).Clone();
                DestroyIcon(large[0]);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                icon = Path.GetExtension(fileName).Equals(".ico", StringComparison.OrdinalIgnoreCase)
                    ? new Icon(fileName) : Icon.ExtractAssociatedIcon(fileName);
            }

            using (icon)
            using (var stream = File.Create(targetFile))
            {
                icon.Save(stream);
            }
        }
    }
}
