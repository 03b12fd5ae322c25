/*
 * Windows service install enums, whose values are the Win32 service type, start type and error
 * control constants. XmlEnum gives readable XML text such as Auto or Own Process. The two driver
 * types have no XmlEnum, so they serialize by member name.
 */
using System.Xml.Serialization;

namespace BusinessLayer.Tables.Services {
    /// <summary>
    /// There is no Flags attribute, so a combined value such as 0x110 has no member and no XML
    /// text.
    /// </summary>
    public enum ServiceTypes {
        SERVICE_KERNEL_DRIVER = 0x1,
        SERVICE_FILE_SYSTEM_DRIVER = 0x2,
        [XmlEnum("Own Process")]
        SERVICE_WIN32_OWN_PROCESS = 0x10,
        [XmlEnum("Share Process")]
        SERVICE_WIN32_SHARE_PROCESS = 0x20,
        [XmlEnum("Interactive Process")]
        SERVICE_INTERACTIVE_PROCESS = 0x100
    }

    public enum StartTypes {
        [XmlEnum("Auto")]
        SERVICE_AUTO_START = 2,
        [XmlEnum("Manual")]
        SERVICE_DEMAND_START = 3,
        [XmlEnum("Disabled")]
        SERVICE_DISABLED = 4
    }

    public enum ErrorControlActions {
        [XmlEnum("Ignore")]
        SERVICE_ERROR_IGNORE = 0x0,
        [XmlEnum("Normal")]
        SERVICE_ERROR_NORMAL = 0x1,
        [XmlEnum("Critical")]
        SERVICE_ERROR_CRITICAL = 0x3
    }
}
