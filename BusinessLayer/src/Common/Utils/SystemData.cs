using System;
using System.IO;
using System.Xml.Linq;

namespace BusinessLayer.Common.Utils
{
    /// <summary>
    /// Data of this machine and the MSI template (Templates\msi_template.xml) that the table
    /// generation reads: standard action lists, known directories, shared registry keys.
    /// </summary>
    public static class SystemData
    {
        private static XElement msiTemplate;

        /// <summary>
        /// Root element of msi_template.xml, loaded on first use; null when the file is missing.
        /// Setting null makes the next read load the file again.
        /// </summary>
        public static XElement MsiTemplate
        {
            get
            {
                if (msiTemplate == null)
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "msi_template.xml");
                    if (File.Exists(path))
                    {
                        msiTemplate = XDocument.Load(path).Root;
                    }
                }

                return msiTemplate;
            }
            set { msiTemplate = value; }
        }

        /// <summary>
        /// Major version of the running OS, the unit of the template's os_min_ver/os_max_ver.
        /// </summary>
        public static long OsVersion
        {
            get { return Environment.OSVersion.Version.Major; }
        }

        /// <summary>
        /// "x64" on a 64-bit OS, "x86" otherwise (as the template's SystemType attribute).
        /// </summary>
        public static string SystemType
        {
            get { return Environment.Is64BitOperatingSystem ? "x64" : "x86"; }
        }

        /// <summary>
        /// Major version of a version text such as "6.1"; defaultValue when it doesn't parse.
        /// </summary>
        public static long OsVersionCalc(string version, long defaultValue)
        {
            Version parsed;
            if (Version.TryParse(version, out parsed))
            {
                return parsed.Major;
            }

            long major;
            return long.TryParse(version, out major) ? major : defaultValue;
        }
    }
}
