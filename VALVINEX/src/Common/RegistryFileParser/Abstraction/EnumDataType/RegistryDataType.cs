namespace VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType
{
    /// <summary>
    /// Byte values follow the Windows registry value type codes. The XmlEnum names are the decimal
    /// form of each value, so XML holds "11" for REG_QWORD, not the member name. Renaming members
    /// leaves XML unchanged, but changing a number breaks stored files.
    /// </summary>
    public enum RegistryDataType : byte
    {
        /// <summary>
        /// No value type
        /// </summary>
        [System.Xml.Serialization.XmlEnum("0")]
        REG_NONE = 0x00,

        /// <summary>
        /// Unicode nul terminated string
        /// </summary>
        [System.Xml.Serialization.XmlEnum("1")]
        REG_SZ = 0x01,

        /// <summary>
        /// Unicode nul terminated string
        /// (with environment variable references)
        /// </summary>
        [System.Xml.Serialization.XmlEnum("2")]
        REG_EXPAND_SZ = 0x02,

        /// <summary>
        /// Free form binary
        /// </summary>
        [System.Xml.Serialization.XmlEnum("3")]
        REG_BINARY = 0x03,

        /// <summary>
        /// 32-bit number
        /// </summary>
        [System.Xml.Serialization.XmlEnum("4")]
        REG_DWORD = 0x04,

        /// <summary>
        /// 32-bit number
        /// </summary>
        [System.Xml.Serialization.XmlEnum("5")]
        REG_DWORD_BIG_ENDIAN = 0x05,

        /// <summary>
        /// Symbolic Link (unicode)
        /// </summary>
        [System.Xml.Serialization.XmlEnum("6")]
        REG_LINK = 0x06,

        /// <summary>
        /// Multiple Unicode strings
        /// </summary>
        [System.Xml.Serialization.XmlEnum("7")]
        REG_MULTI_SZ = 0x07,

        /// <summary>
        /// Resource list in the resource map
        /// </summary>
        [System.Xml.Serialization.XmlEnum("8")]
        REG_RESOURCE_LIST = 0x08,

        /// <summary>
        /// Resource list in the hardware description
        /// </summary>
        [System.Xml.Serialization.XmlEnum("9")]
        REG_FULL_RESOURCE_DESCRIPTOR = 0x09,

        /// <summary>
        /// Resource requirements list
        /// </summary>
        [System.Xml.Serialization.XmlEnum("10")]
        REG_RESOURCE_REQUIREMENTS_LIST = 0x0A,

        /// <summary>
        /// 64-bit number
        /// </summary>
        [System.Xml.Serialization.XmlEnum("11")]
        REG_QWORD = 0x0B,
    }
}
