using System.Runtime.InteropServices;
using System.Text;

namespace VALVINEX.Common.Utils.Win32ApiHelpers
{
    /// <summary>
    /// File system calls of kernel32 that the MSI layers use on long paths.
    /// </summary>
    public static class FileSystem
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)]string path,
            [MarshalAs(UnmanagedType.LPTStr)]StringBuilder shortPath,
            int shortPathLength);

        /// <summary>
        /// Returns the short (8.3) form of the path, or an empty string when the call fails.
        /// </summary>
        public static string GetShortPathName(string path)
        {
            // A first call with an empty buffer reports the length needed, terminator included.
            int length = GetShortPathName(path, null, 0);
            if (length <= 0)
            {
                return string.Empty;
            }

            var shortPath = new StringBuilder(length);
            return GetShortPathName(path, shortPath, shortPath.Capacity) > 0 ? shortPath.ToString() : string.Empty;
        }
    }

    public static class Win32Api
    {
        /// <summary>
        /// If the buffer is too small, the return value is the length needed rather than the number
        /// of characters written.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetLongPathName(
            [MarshalAs(UnmanagedType.LPTStr)]string path,
            [MarshalAs(UnmanagedType.LPTStr)]StringBuilder longPath,
            int longPathLength);
    }
}
