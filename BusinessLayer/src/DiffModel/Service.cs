/*
 * Describes a Windows service captured in the diff as a service XML element, with configuration
 * and status attributes and a set of control actions. The properties whose XML names end in 1
 * (OldPath, OldStartMode, OldStartName) hold a second set of path, start mode and account values
 * next to the current ones.
 */
using System;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel
{

    [XmlRoot("service")]
    public class Service : BasicItem
    {
        public enum StartModeType
        {
            Boot,
            System,
            Auto,
            Manual,
            Disabled,
            Unknown
        }

        public enum ErrorControlType
        {
            Ignore,
            Normal,
            Severe,
            Critical,
            Unknown
        }

        /// <summary>
        /// A flags set. Install actions use the low bits, and their uninstall counterparts use the
        /// same bits shifted left by four (Start 0x01, UninstallStart 0x10), so actions combine
        /// with OR. Auto is the separate bit 0x100, and None is zero.
        /// </summary>
        [Flags]
        public enum ServiceControlEvent : short
        {
            Auto = 0x0100,
            None = 0x0000,
            Start = 0x0001,
            Stop = 0x0002,
            /// <summary>
            /// Obsolete with the error flag set, so any code that names these reserved bits fails
            /// to compile.
            /// </summary>
            [Obsolete("Reserved value", true)]
            Reserved = 0x0004,
            Delete = 0x0008,
            UninstallStart = 0x0010,
            UninstallStop = 0x0020,
            [Obsolete("Reserved value", true)]
            UninstallReserved = 0x0040,
            UninstallDelete = 0x0080
        }

        /// <summary>
        /// New services default to the Auto event, and XmlSerializer keeps that default when the
        /// event attribute is absent.
        /// </summary>
        public Service()
        {
            Event = ServiceControlEvent.Auto;
        }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("displayName")]
        public string DisplayName { get; set; }

        [XmlAttribute("pathName")]
        public string Path { get; set; }

        [XmlAttribute("startMode")]
        public StartModeType StartMode { get; set; }

        [XmlAttribute("startName")]
        public string StartName { get; set; }

        [XmlAttribute("errorControl")]
        public ErrorControlType ErrorControl { get; set; }

        [XmlAttribute("description")]
        public string Description { get; set; }

        [XmlAttribute("acceptPause")]
        public bool AcceptPause { get; set; }

        [XmlAttribute("acceptStop")]
        public bool AcceptStop { get; set; }

        [XmlAttribute("caption")]
        public string Caption { get; set; }

        [XmlAttribute("creationClassName")]
        public string CreationClassName { get; set; }

        [XmlAttribute("desktopInteract")]
        public bool DesktopInteract { get; set; }

        [XmlAttribute("installDate")]
        public string InstallDate { get; set; }

        [XmlAttribute("started")]
        public bool Started { get; set; }

        [XmlAttribute("state")]
        public string ServiceState { get; set; }
        
        [XmlAttribute("tagId")]
        public uint TagID { get; set; }

        [XmlAttribute("event")]
        public ServiceControlEvent Event { get; set; }

        [XmlAttribute("dependencies")]
        public string Dependencies { get; set; }

        [XmlAttribute("pathName1")]
        public string OldPath { get; set; }

        [XmlAttribute("startMode1")]
        public string OldStartMode { get; set; }

        [XmlAttribute("startName1")]
        public string OldStartName { get; set; }
    }
}
