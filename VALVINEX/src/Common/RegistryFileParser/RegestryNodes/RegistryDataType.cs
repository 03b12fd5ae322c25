namespace VALVINEX.Common.RegistryFileParser.RegestryNodes
{
    /// <summary>
    /// Same codes as the Abstraction RegistryDataType, without XML attributes, so XML writes member
    /// names instead of numbers.
    /// </summary>
    public enum RegistryDataType : byte
    {
        /// <summary>
        /// No value type
        /// </summary>
        REG_NONE = 0x00,

        /// <summary>
        /// Unicode nul terminated string
        /// </summary>
        REG_SZ = 0x01,

        /// <summary>
        /// Unicode nul terminated string
        /// (with environment variable references)
        /// </summary>
        REG_EXPAND_SZ = 0x02,

        /// <summary>
        /// Free form binary
        /// </summary>
        REG_BINARY = 0x03,

        /// <summary>
        /// 32-bit number
        /// </summary>
        REG_DWORD = 0x04,

        /// <summary>
        /// 32-bit number
        /// </summary>
        REG_DWORD_BIG_ENDIAN = 0x05,

        /// <summary>
        /// Symbolic Link (unicode)
        /// </summary>
        REG_LINK = 0x06,

        /// <summary>
        /// Multiple Unicode strings
        /// </summary>
        REG_MULTI_SZ = 0x07,

        /// <summary>
        /// Resource list in the resource map
        /// </summary>
        REG_RESOURCE_LIST = 0x08,

        /// <summary>
        /// Resource list in the hardware description
        /// </summary>
        REG_FULL_RESOURCE_DESCRIPTOR = 0x09,

        /// <summary>
        /// Resource requirements list
        /// </summary>
        REG_RESOURCE_REQUIREMENTS_LIST = 0x0A,

        /// <summary>
        /// 64-bit number
        /// </summary>
        REG_QWORD = 0x0B,
    }
}
