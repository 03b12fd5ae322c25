// Stand-in for hdn.CLM.Common.Reg (getLMValue): reads a value under HKEY_LOCAL_MACHINE through Microsoft.Win32.Registry.
using Microsoft.Win32;

namespace hdn.CLM.Common
{
    public static class Reg
    {
        /// <summary>The value under HKLM\subKey, or defaultValue when the key or value is missing.</summary>
        public static object getLMValue(string subKey, string valueName, object defaultValue)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return key == null ? defaultValue : key.GetValue(valueName, defaultValue);
            }
        }
    }
}
