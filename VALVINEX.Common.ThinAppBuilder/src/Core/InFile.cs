/*
 * Reads and writes key values in one INI file through the Win32 private-profile functions. Every
 * call goes straight to the API for the current FilePath with no caching, and the API results are
 * ignored.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace VALVINEX.Common.ThinAppBuilder.Core
{
    public class InFile
    {
        private string filePath;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);


        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public InFile(string filePath)
        {
            this.filePath = filePath;
        }

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        /// <summary>
        /// The value is written under the given section and key of FilePath.
        /// </summary>
        public void Write(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, filePath);
        }

        public string Read(string section, string key)
        {
            // Holds up to 255 characters; longer values are cut off, and a missing key or section
            // yields the empty default.
            var builder = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", builder, 255, filePath);
            return builder.ToString();
        }
    }
}
