/*
 * Declares the Win32 calls used for registry hives, process token privileges and system
 * information. Thin wrappers take predefined registry keys as uint values and pass them through
 * PredefinedKey. The registry functions return a Win32 error code, 0 on success. The token
 * functions return bool and leave the error for Marshal.GetLastWin32Error, which works because
 * their imports set SetLastError.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Helpers
{
    /// <summary>
    /// The Win32 functions the library calls: registry hives (advapi32), token privileges,
    /// system information (kernel32, user32). Windows only.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Passed as dwOptions to RegCreateKeyEx.
        /// </summary>
        internal enum RegistryOptions : uint
        {
            NonVolatile = 0,
            Volatile = 1
        }

        /// <summary>
        /// Access masks passed as samDesired: Read when keys are only queried, AllAccess when they
        /// are changed or flushed.
        /// </summary>
        [Flags]
        internal enum RegistryAccessRights : uint
        {
            Read = 0x20019,
            AllAccess = 0xF003F
        }

        /// <summary>REG_CREATED_NEW_KEY or REG_OPENED_EXISTING_KEY.</summary>
        internal enum NativeKeyHandle : uint
        {
            CreatedNewKey = 1,
            OpenedExistingKey = 2
        }

        /// <summary>SECURITY_ATTRIBUTES.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeKeyAttributes
        {
            public int Length;
            public IntPtr SecurityDescriptor;
            public int InheritHandle;
        }

        /// <summary>SYSTEM_INFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeSystemInfo
        {
            /// <summary>
            /// The field order and widths follow the native structure, which the system fills
            /// through a ref parameter. Reordering the fields would misread every value after the
            /// change.
            /// </summary>
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        /// <summary>TOKEN_PRIVILEGES with one entry: the LUID sits at offset 4, as in the native layout.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            /// <summary>
            /// With Pack = 4, PrivilegeCount is at offset 0, Luid at 4 and Attributes at 12, 16
            /// bytes in all. Default packing would align the long to 8 and move both later fields.
            /// </summary>
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        /// <summary>
        /// Creates lpSubKey or opens it if it exists, and lpdwDisposition reports which happened.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegCreateKeyEx(IntPtr hKey, string lpSubKey, int reserved, string lpClass, RegistryOptions dwOptions,
            RegistryAccessRights samDesired, IntPtr lpSecurityAttributes, out IntPtr phkResult, out NativeKeyHandle lpdwDisposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegSetValueEx(IntPtr hKey, string lpValueName, uint reserved, uint dwType, IntPtr lpData, int cbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern int RegCloseKey(IntPtr hKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegOpenKeyEx(IntPtr hKey, string lpSubKey, uint ulOptions, RegistryAccessRights samDesired, out IntPtr phkResult);

        /// <summary>Predefined keys (HKEY_USERS = 0x80000003) are sign-extended handle values.</summary>
        internal static int RegOpenKeyEx(uint hKey, string lpSubKey, uint ulOptions, RegistryAccessRights samDesired, out IntPtr phkResult)
        {
            // Lets callers pass a predefined key as a uint constant instead of a handle.
            return RegOpenKeyEx(PredefinedKey(hKey), lpSubKey, ulOptions, samDesired, out phkResult);
        }

        private static IntPtr PredefinedKey(uint hKey)
        {
            // The unchecked cast turns 0x80000003 into the int -2147483645. IntPtr sign-extends a
            // negative int, which gives 0xFFFFFFFF80000003 in a 64-bit process and 0x80000003 in a
            // 32-bit one. Going through int rather than long is what produces the sign extension.
            return new IntPtr(unchecked((int)hKey));
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "RegLoadKeyW")]
        private static extern int RegLoadKeyNative(IntPtr hKey, string lpSubKey, string lpFile);

        /// <summary>
        /// Mounts the hive file lpFile as lpSubKey under the predefined key hKey.
        /// </summary>
        internal static int RegLoadKey(uint hKey, string lpSubKey, string lpFile)
        {
            return RegLoadKeyNative(PredefinedKey(hKey), lpSubKey, lpFile);
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "RegUnLoadKeyW")]
        private static extern int RegUnLoadKey(IntPtr hKey, string lpSubKey);

        /// <summary>
        /// Reverses RegLoadKey for the same key and subkey name.
        /// </summary>
        internal static int UnloadHive(uint hKey, string lpSubKey)
        {
            return RegUnLoadKey(PredefinedKey(hKey), lpSubKey);
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegFlushKey(IntPtr hKey);

        /// <summary>Writes the mounted hive's changes to its file before it is unloaded.</summary>
        internal static int ReleaseHive(uint hKey, string lpSubKey)
        {
            IntPtr key;
            // The key is opened with full access for the flush. If the open fails, its error code
            // is returned and nothing is flushed.
            int result = RegOpenKeyEx(hKey, lpSubKey, 0, RegistryAccessRights.AllAccess, out key);
            if (result != 0)
                return result;
            try
            {
                // Returns RegFlushKey's error code. The finally closes the key handle whether or
                // not the flush succeeded.
                return RegFlushKey(key);
            }
            finally
            {
                RegCloseKey(key);
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegSaveKeyEx(IntPtr hKey, string lpFile, IntPtr lpSecurityAttributes, uint flags);

        /// <summary>
        /// lpcchName and lpcchClass go in as buffer capacities in characters and come back as the
        /// lengths written.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegEnumKeyEx(IntPtr hKey, uint dwIndex, StringBuilder lpName, ref uint lpcchName, IntPtr lpReserved,
            StringBuilder lpClass, ref uint lpcchClass, out long lpftLastWriteTime);

        /// <summary>
        /// lpcchValueName counts characters, but lpcbData counts bytes of lpData.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegEnumValue(IntPtr hKey, uint dwIndex, StringBuilder lpValueName, ref uint lpcchValueName, IntPtr lpReserved,
            out uint lpType, byte[] lpData, ref uint lpcbData);

        /// <summary>
        /// Returns subkey and value counts and maximum name and data lengths, which can size the
        /// buffers for RegEnumKeyEx and RegEnumValue.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegQueryInfoKey(IntPtr hKey, StringBuilder lpClass, ref uint lpcchClass, IntPtr lpReserved, out uint lpcSubKeys,
            out uint lpcbMaxSubKeyLen, out uint lpcbMaxClassLen, out uint lpcValues, out uint lpcbMaxValueNameLen, out uint lpcbMaxValueLen,
            out uint lpcbSecurityDescriptor, out long lpftLastWriteTime);

        /// <summary>
        /// Loads a hive file as a private application key with no predefined parent key, and
        /// returns its handle in phkResult.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegLoadAppKey(string lpFile, out IntPtr phkResult, RegistryAccessRights samDesired, uint dwOptions, uint reserved);

        /// <summary>
        /// Reports the machine's native processor architecture, even when the process runs as
        /// 32-bit under WOW64.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref NativeSystemInfo lpSystemInfo);

        [DllImport("user32.dll")]
        internal static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Returns a pseudo-handle for the current process that does not need closing.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState,
            int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>Enables a privilege (e.g. SeBackupPrivilege) in the process token.</summary>
        internal static bool EnablePrivilege(string privilegeName)
        {
            // The token access needed to adjust privileges and to query them.
            const uint TokenAdjustPrivileges = 0x20, TokenQuery = 0x8;
            IntPtr token;
            // If the token cannot be opened there is no handle to close, so this return comes
            // before the try.
            if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out token))
                return false;
            try
            {
                // Holds one privilege entry. Attributes is set here, and the next call writes Luid
                // straight into the struct field through its out parameter.
                var privileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = 2 };
                // An unknown privilege name fails here, and the finally still closes the token.
                if (!LookupPrivilegeValue(null, privilegeName, out privileges.Luid))
                    return false;
                // AdjustTokenPrivileges succeeds without assigning when the token lacks the
                // privilege; that case leaves ERROR_NOT_ALL_ASSIGNED (1300).
                return AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                    && Marshal.GetLastWin32Error() != 1300;
            }
            finally
            {
                // Runs on every path after the token was opened, including the failed lookup.
                CloseHandle(token);
            }
        }
    }
}
