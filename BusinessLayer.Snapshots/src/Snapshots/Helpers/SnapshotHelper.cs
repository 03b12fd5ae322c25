using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using Microsoft.Win32;

namespace BusinessLayer.Snapshots.Snapshots.Helpers
{
    /// <summary>
    /// Folders of the snapshot itself
    /// </summary>
    public static class SnapshotHelper
    {
        /// <summary>Where the originals of ini and appended files are kept (cp/cp1 name them relative to it)</summary>
        public static string TempPath
        {
            get { return Path.Combine(SnapshotConfiguration.SnapShotFolder, "txt_files"); }
        }

        /// <summary>Absolute folders never scanned: the snapshots' own folders</summary>
        public static IEnumerable<string> AbsExclList
        {
            get { return new[] { SnapshotConfiguration.SnapShotFolderSysTracer, TempPath }; }
        }
    }

    /// <summary>
    /// Folders never scanned on any drive, given without the drive (e.g. "\System Volume Information")
    /// </summary>
    public static class Exclusions
    {
        public static readonly List<string> RelativeExclList = new List<string> { @"\System Volume Information", @"\$Recycle.Bin" };
    }

    /// <summary>
    /// Compares folder paths ignoring case and a trailing backslash; a path starting with a
    /// backslash is taken on the given drive.
    /// </summary>
    public class ExclusionListComparer : IEqualityComparer<string>
    {
        private readonly string driveLetter;

        public ExclusionListComparer(string driveLetter)
        {
            this.driveLetter = (driveLetter ?? string.Empty).TrimEnd('\\');
        }

        private string Full(string path)
        {
            path = (path ?? string.Empty).TrimEnd('\\');
            return path.StartsWith("\\") && !path.StartsWith("\\\\") ? driveLetter + path : path;
        }

        public bool Equals(string x, string y)
        {
            return string.Equals(Full(x), Full(y), StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(string obj)
        {
            return Full(obj).ToLowerInvariant().GetHashCode();
        }
    }

    public static class ShortcutHelper
    {
        /// <summary>
        /// incl="0" on a shortcut the options leave out (by its path or its target), else incl="1"
        /// </summary>
        public static void SetShortcutIncl(XElement shortcutElement, string target, ShortcutExclusionOptions exclusionOptions)
        {
            string path = (string)shortcutElement.Attribute("cp") ?? string.Empty;
            bool excluded = exclusionOptions != null && exclusionOptions.IsExcluded(path, target ?? string.Empty);
            shortcutElement.SetAttributeValue("incl", excluded ? 0 : 1);
        }

        /// <summary>The value as text (numbers in decimal), empty when missing</summary>
        public static string GetStringRegistryValue(RegistryKey key, string name)
        {
            return Convert.ToString(key.GetValue(name, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames));
        }
    }

    /// <summary>
    /// The advapi32 registry functions for values RegistryKey can't read
    /// </summary>
    internal static class Win32Api
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, int ulOptions, int samDesired, out UIntPtr hkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName, int lpReserved, out uint lpType, byte[] lpData, ref uint lpcbData);

        [DllImport("advapi32.dll")]
        public static extern int RegCloseKey(UIntPtr hKey);
    }
}
