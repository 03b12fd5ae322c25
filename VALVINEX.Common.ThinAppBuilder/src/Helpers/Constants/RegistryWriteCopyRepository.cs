using System.Collections.Generic;

namespace VALVINEX.Common.ThinAppBuilder.Helpers.Constants
{
    /// <summary>
    /// Registry keys shared with the system: a key below one of them is written as
    /// isolation_WriteCopy, every other key as isolation_Full.
    /// </summary>
    public static class RegistryWriteCopyRepository
    {
        public static readonly IEnumerable<string> RegistryWriteCopyCollection = new[]
        {
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Classes",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft",
            @"HKEY_LOCAL_MACHINE\SYSTEM",
            @"HKEY_CURRENT_USER\Software\Classes",
            @"HKEY_CURRENT_USER\Software\Microsoft",
            @"HKEY_CLASSES_ROOT"
        };
    }
}
