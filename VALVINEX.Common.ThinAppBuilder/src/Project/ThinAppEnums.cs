namespace VALVINEX.Common.ThinAppBuilder.Project
{
    /// <summary>
    /// Explicit values keep stored or configured numbers mapped to the same mode.
    /// </summary>
    public enum IsolationMode
    {
        Merged = 0,
        WriteCopy = 1,
        Full = 2
    }
    /// <summary>
    /// Numbering follows the Windows registry value type codes, so the values must not be
    /// renumbered.
    /// </summary>
    public enum RegistryItemType
    {
        REG_NONE = 0, // No value type
        REG_SZ = 1, // Unicode nul terminated string
        REG_EXPAND_SZ = 2, // Unicode nul terminated string  // (with environment variable references)
        REG_BINARY = 3, // Free form binary
        REG_DWORD = 4, // 32-bit number REG_DWORD_LITTLE_ENDIAN
        REG_DWORD_BIG_ENDIAN = 5, // 32-bit number
        REG_LINK = 6, // Symbolic Link (unicode)
        REG_MULTI_SZ = 7, // Multiple Unicode strings
        REG_RESOURCE_LIST = 8, // Resource list in the resource map
        REG_FULL_RESOURCE_DESCRIPTOR = 9,
        // Resource list in the hardware description
        REG_RESOURCE_REQUIREMENTS_LIST = 10,
        REG_QWORD = 11 // 64 bit number REG_QWORD_LITTLE_ENDIAN 
    }
    /// <summary>
    /// Only two states are defined, so any other number cast to this type has no named member.
    /// </summary>
    public enum CompressionState
    {
        None = 0,
        Fast = 1
    }
}
