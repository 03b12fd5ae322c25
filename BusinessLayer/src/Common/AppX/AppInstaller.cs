/*
 * Types that XmlSerializer maps onto an .appinstaller document. The AppInstaller root carries Uri
 * and Version attributes and has optional child elements for the main bundle or package, the
 * optional packages and the update settings. Each property becomes an element or attribute named
 * after it, and a null child is left out.
 */
using System.Xml.Serialization;

namespace BusinessLayer.Common.AppX.AppInstallerSupport
{
    /// <summary>
    /// An .appinstaller file. Its XML namespace (2017 or 2017/2) is chosen when it is written.
    /// </summary>
    [XmlRoot("AppInstaller")]
    public class AppInstaller
    {
        public AppInstallerMainBundle MainBundle { get; set; }

        public AppInstallerMainPackage MainPackage { get; set; }

        public AppInstallerOptionalPackages OptionalPackages { get; set; }

        public AppInstallerUpdateSettings UpdateSettings { get; set; }

        [XmlAttribute]
        public string Uri { get; set; }

        [XmlAttribute]
        public string Version { get; set; }
    }

    public class AppInstallerMainBundle
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Publisher { get; set; }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public string Uri { get; set; }
    }

    /// <summary>
    /// Adds the ProcessorArchitecture attribute to the four attributes it inherits.
    /// </summary>
    public class AppInstallerMainPackage : AppInstallerMainBundle
    {
        [XmlAttribute]
        public string ProcessorArchitecture { get; set; }
    }

    public class AppInstallerOptionalPackages
    {
        /// <summary>
        /// XmlElement on these arrays writes each entry as a Bundle or Package element directly
        /// inside OptionalPackages, with no wrapping element.
        /// </summary>
        [XmlElement("Bundle")]
        public AppInstallerOptionalPackagesBundle[] Bundle { get; set; }

        [XmlElement("Package")]
        public AppInstallerOptionalPackagesPackage[] Package { get; set; }
    }

    public class AppInstallerOptionalPackagesBundle : AppInstallerMainBundle
    {
    }

    public class AppInstallerOptionalPackagesPackage : AppInstallerMainPackage
    {
    }

    public class AppInstallerUpdateSettings
    {
        public AppInstallerUpdateSettingsOnLaunch OnLaunch { get; set; }
    }

    public class AppInstallerUpdateSettingsOnLaunch
    {
        [XmlAttribute]
        public int HoursBetweenUpdateChecks { get; set; }

        /// <summary>
        /// The serializer uses this Specified property to decide whether to write the attribute. A
        /// value of 0 drops HoursBetweenUpdateChecks, and 24 writes it.
        /// </summary>
        [XmlIgnore]
        public bool HoursBetweenUpdateChecksSpecified
        {
            get { return HoursBetweenUpdateChecks != 0; }
        }
    }
}
