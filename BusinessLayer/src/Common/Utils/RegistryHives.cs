using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BusinessLayer.Common.Utils
{
    /// <summary>
    /// Loads a registry hive file under a key of a root and unloads it again (RegLoadKey).
    /// </summary>
    public static class RegistryHives
    {
        public const uint HKEY_LOCAL_MACHINE = 0x80000002;
        public const uint HKEY_USERS = 0x80000003;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegLoadKey(UIntPtr hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegUnLoadKey(UIntPtr hKey, string lpSubKey);

        /// <summary>
        /// Throws Win32Exception when the hive can't be loaded.
        /// </summary>
        public static void LoadHive(uint rootKey, string subKey, string hiveFile)
        {
            int result = RegLoadKey(new UIntPtr(rootKey), subKey, hiveFile);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }

        /// <summary>
        /// Returns false when nothing was unloaded (for example no hive is loaded there).
        /// </summary>
        public static bool UnLoadHive(uint rootKey, string subKey)
        {
            return RegUnLoadKey(new UIntPtr(rootKey), subKey) == 0;
        }
    }
}
