/*
 * Types that XmlSerializer maps onto an AppX manifest. The Package root and most elements are in
 * the foundation namespace. Elements from other schemas get their namespace through the Namespace
 * argument of their attributes. Capabilities take a separate path: Elements builds raw XmlElements
 * by hand, and CapabilityNames classifies each name as foundation, uap or rescap, which gives both
 * its namespace and its position in the output. Extensions hold an object Item whose element name
 * follows its runtime type.
 */
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace BusinessLayer.Common.AppX.Manifest
{
    /// <summary>
    /// The XML namespaces of the AppX manifest schema.
    /// </summary>
    public static class ManifestNamespaces
    {
        /// <summary>
        /// These are const because attribute arguments such as Namespace = ManifestNamespaces.Uap
        /// need compile-time constants.
        /// </summary>
        public const string Foundation = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
        public const string Uap = "http://schemas.microsoft.com/appx/manifest/uap/windows10";
        public const string Uap2 = "http://schemas.microsoft.com/appx/manifest/uap/windows10/2";
        public const string Uap3 = "http://schemas.microsoft.com/appx/manifest/uap/windows10/3";
        public const string Rescap = "http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities";
        public const string Desktop2 = "http://schemas.microsoft.com/appx/manifest/desktop/windows10/2";
    }

    /// <summary>
    /// The serializer writes the member names exactly as spelled, for example "x64", so renaming a
    /// member changes the manifest.
    /// </summary>
    public enum AppxArchitectureEnum
    {
        x86,
        x64,
        arm,
        arm64,
        neutral
    }

    /// <summary>
    /// The manifest (AppxManifest.xml) of a package.
    /// </summary>
    [XmlRoot("Package", Namespace = ManifestNamespaces.Foundation)]
    public class Package
    {
        public Identity Identity { get; set; }

        public Properties Properties { get; set; }

        public Dependencies Dependencies { get; set; }

        /// <summary>
        /// This writes a Resources wrapper element with one Resource child per entry. Null entries
        /// get no element.
        /// </summary>
        [XmlArrayItem("Resource", IsNullable = false)]
        public ResourcesResource[] Resources { get; set; }

        [XmlArrayItem(IsNullable = false)]
        public Application[] Applications { get; set; }

        public Capabilities Capabilities { get; set; }

        /// <summary>
        /// The Extensions wrapper stays in the foundation namespace, while each Extension child
        /// inside it is written in the desktop2 namespace.
        /// </summary>
        [XmlArrayItem("Extension", Namespace = ManifestNamespaces.Desktop2, IsNullable = false)]
        public PackageExtensionsExtension[] Extensions { get; set; }

        [XmlAttribute]
        public string IgnorableNamespaces { get; set; }
    }

    public class Identity
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Publisher { get; set; }

        [XmlAttribute]
        public string Version { get; set; }

        /// <summary>
        /// The property name differs from the XML name, so the attribute sets ProcessorArchitecture
        /// explicitly.
        /// </summary>
        [XmlAttribute("ProcessorArchitecture")]
        public AppxArchitectureEnum ProcessorAppxArchitectureEnum { get; set; }
    }

    public class Properties
    {
        public string DisplayName { get; set; }

        public string PublisherDisplayName { get; set; }

        public string Logo { get; set; }

        public string Description { get; set; }
    }

    public class ResourcesResource
    {
        [XmlAttribute]
        public string Language { get; set; }
    }

    public class Dependencies
    {
        /// <summary>
        /// Each entry becomes its own TargetDeviceFamily element directly under Dependencies.
        /// </summary>
        [XmlElement("TargetDeviceFamily")]
        public DependenciesTargetDeviceFamily[] TargetDeviceFamilies { get; set; }

        /// <summary>
        /// Written in the uap3 namespace. A null value leaves the element out.
        /// </summary>
        [XmlElement(Namespace = ManifestNamespaces.Uap3)]
        public MainPackageDependency MainPackageDependency { get; set; }
    }

    public class DependenciesTargetDeviceFamily
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string MinVersion { get; set; }

        [XmlAttribute]
        public string MaxVersionTested { get; set; }
    }

    public class MainPackageDependency
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Publisher { get; set; }
    }

    public class Capability
    {
        [XmlAttribute]
        public string Name { get; set; }
    }

    /// <summary>
    /// The capabilities; each is written as a Capability element of the namespace its name
    /// belongs to (CapabilityNames), in the order the schema asks.
    /// </summary>
    public class Capabilities
    {
        /// <summary>
        /// This array is not serialized itself; only Elements carries capabilities to and from the
        /// XML.
        /// </summary>
        [XmlIgnore]
        public Capability[] Capability { get; set; }

        /// <summary>
        /// XmlAnyElement makes the serializer write these elements exactly as returned. When
        /// reading, it passes every child element of Capabilities into the setter.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Elements
        {
            get
            {
                // A fresh document is made on each get because CreateElement needs an owner
                // document.
                var document = new XmlDocument();
                // The elements are sorted by CapabilityElement value, so foundation names come
                // first, then uap, then rescap. OrderBy is stable, so names of the same kind keep
                // their input order. Example: runFullTrust, internetClient, picturesLibrary comes
                // out as internetClient, picturesLibrary, runFullTrust. A null array yields no
                // elements.
                return (Capability ?? new Capability[0]).OrderBy(capability => CapabilityNames.GetCapabilityElement(capability.Name)).Select(capability =>
                {
                    string ns = CapabilityNames.GetNamespace(capability.Name);
                    // Foundation capabilities get an empty prefix, so they fall in the default
                    // namespace of the manifest. The other kinds are prefixed with "uap" or
                    // "rescap".
                    XmlElement element = document.CreateElement(ns == ManifestNamespaces.Foundation ? string.Empty : CapabilityNames.GetPrefix(ns), "Capability", ns);
                    element.SetAttribute("Name", capability.Name);
                    return element;
                }).ToArray();
            }
            set
            {
                // Only the Name attribute is kept from each element. The namespace read from the
                // file is dropped and worked out again from the name when the manifest is written.
                Capability = (value ?? new XmlElement[0]).Select(element => new Capability { Name = element.GetAttribute("Name") }).ToArray();
            }
        }
    }

    /// <summary>
    /// The kinds of Capability elements, in the order the schema wants them.
    /// </summary>
    public enum CapabilityElement
    {
        /// <summary>
        /// The member order sets the sort order in Capabilities.Elements, so reordering these
        /// members reorders the written capabilities.
        /// </summary>
        Foundation,
        Uap,
        Rescap
    }

    public static class CapabilityNames
    {
        /// <summary>
        /// Lookups use Enumerable.Contains, which compares case-sensitively. "PicturesLibrary"
        /// therefore misses this list and is treated as rescap.
        /// </summary>
        private static readonly string[] UapCapabilities =
        {
            "documentsLibrary", "picturesLibrary", "videosLibrary", "musicLibrary", "enterpriseAuthentication",
            "sharedUserCertificates", "removableStorage", "appointments", "contacts", "phoneCall", "blockedChatMessages",
            "objects3D", "chat", "userAccountInformation", "voipCall"
        };

        private static readonly string[] FoundationCapabilities =
        {
            "internetClient", "internetClientServer", "privateNetworkClientServer", "allJoyn", "codeGeneration"
        };

        /// <summary>
        /// The element kind of a capability name: the known foundation and uap names, else a
        /// restricted capability (such as runFullTrust).
        /// </summary>
        public static CapabilityElement GetCapabilityElement(string name)
        {
            // Foundation is checked first. Any name in neither list, including null, becomes
            // Rescap.
            if (FoundationCapabilities.Contains(name))
            {
                return CapabilityElement.Foundation;
            }

            return UapCapabilities.Contains(name) ? CapabilityElement.Uap : CapabilityElement.Rescap;
        }

        public static string GetPrefix(string ns)
        {
            // There are only two results: the uap namespace gives "uap", and any other namespace,
            // the foundation one included, gives "rescap".
            return ns == ManifestNamespaces.Uap ? "uap" : "rescap";
        }

        public static string GetNamespace(string name)
        {
            // The namespace comes from the same classification as the sort rank, so a capability's
            // namespace and its position always agree.
            switch (GetCapabilityElement(name))
            {
                case CapabilityElement.Foundation:
                    return ManifestNamespaces.Foundation;
                case CapabilityElement.Uap:
                    return ManifestNamespaces.Uap;
                default:
                    return ManifestNamespaces.Rescap;
            }
        }
    }

    public class Application
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Executable { get; set; }

        [XmlAttribute]
        public string EntryPoint { get; set; }

        /// <summary>
        /// VisualElements is written in the uap namespace.
        /// </summary>
        [XmlElement(Namespace = ManifestNamespaces.Uap)]
        public VisualElements VisualElements { get; set; }

        /// <summary>
        /// The Extensions wrapper stays in the foundation namespace, while each Extension child is
        /// in the uap namespace.
        /// </summary>
        [XmlArrayItem("Extension", Namespace = ManifestNamespaces.Uap, IsNullable = false)]
        public Extension[] Extensions { get; set; }
    }

    public class VisualElements
    {
        [XmlAttribute]
        public string DisplayName { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlAttribute]
        public string BackgroundColor { get; set; }

        [XmlAttribute]
        public string Square150x150Logo { get; set; }

        [XmlAttribute]
        public string Square44x44Logo { get; set; }

        public DefaultTile DefaultTile { get; set; }
    }

    public class DefaultTile
    {
        /// <summary>
        /// This writes a ShowNameOnTiles wrapper element with one ShowOn child per entry.
        /// </summary>
        [XmlArrayItem("ShowOn", IsNullable = false)]
        public DefaultTileShowOn[] ShowNameOnTiles { get; set; }

        [XmlAttribute]
        public string ShortName { get; set; }

        [XmlAttribute]
        public string Square71x71Logo { get; set; }

        [XmlAttribute]
        public string Wide310x150Logo { get; set; }

        [XmlAttribute]
        public string Square310x310Logo { get; set; }
    }

    public class DefaultTileShowOn
    {
        [XmlAttribute]
        public ShowNameSize Tile { get; set; }
    }

    /// <summary>
    /// The tiles that show the name (the schema's names of the tiles).
    /// </summary>
    public enum ShowNameSize
    {
        /// <summary>
        /// The XML value is the logo attribute name of the tile, not the C# name. For example,
        /// Medium is written as tile="wide310x150Logo".
        /// </summary>
        [XmlEnum("square150x150Logo")]
        Small,
        [XmlEnum("wide310x150Logo")]
        Medium,
        [XmlEnum("square310x310Logo")]
        Large
    }

    public enum ApplicationExtensionCategory
    {
        [XmlEnum("windows.fileTypeAssociation")]
        fileTypeAssociation,
        [XmlEnum("windows.protocol")]
        protocol
    }

    /// <summary>
    /// An extension of an application: a file type association or a protocol.
    /// </summary>
    public class Extension
    {
        /// <summary>
        /// The element name decides the type: a FileTypeAssociation object is written as
        /// FileTypeAssociation, a Protocol object as Protocol, and reading goes the other way.
        /// Category is set separately and is not tied to Item by any code.
        /// </summary>
        [XmlElement("FileTypeAssociation", typeof(FileTypeAssociation))]
        [XmlElement("Protocol", typeof(Protocol))]
        public object Item { get; set; }

        [XmlAttribute]
        public ApplicationExtensionCategory Category { get; set; }
    }

    public class FileTypeAssociation
    {
        [XmlAttribute]
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Logo { get; set; }

        [XmlArrayItem("FileType", IsNullable = false)]
        public FileTypeAssociationFileType[] SupportedFileTypes { get; set; }

        /// <summary>
        /// The SupportedVerbs wrapper is written in the uap2 namespace, while each Verb inside it
        /// is in uap3.
        /// </summary>
        [XmlArray(Namespace = ManifestNamespaces.Uap2)]
        [XmlArrayItem("Verb", Namespace = ManifestNamespaces.Uap3, IsNullable = false)]
        public FileTypeAssociationVerb[] SupportedVerbs { get; set; }
    }

    public class FileTypeAssociationFileType
    {
        /// <summary>
        /// The value is the text of the element, so ".txt" is written as
        /// &lt;FileType&gt;.txt&lt;/FileType&gt;.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    public class FileTypeAssociationVerb
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Parameters { get; set; }

        /// <summary>
        /// The verb's text sits alongside its Id and Parameters attributes.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    public class Protocol
    {
        [XmlAttribute]
        public string Name { get; set; }

        public string DisplayName { get; set; }
    }

    public enum PackageExtensionCategory_Foundation
    {
        [XmlEnum("windows.firewallRules")]
        windowsfirewallrules
    }

    /// <summary>
    /// An extension of the whole package (firewall rules).
    /// </summary>
    public class PackageExtensionsExtension
    {
        /// <summary>
        /// FirewallRules is the only type mapped here, although the property is typed as object.
        /// </summary>
        [XmlElement("FirewallRules", typeof(FirewallRules))]
        public object Item { get; set; }

        [XmlAttribute]
        public PackageExtensionCategory_Foundation Category { get; set; }
    }

    public class FirewallRules
    {
        /// <summary>
        /// Each rule becomes a Rule element directly under FirewallRules, with no wrapper.
        /// </summary>
        [XmlElement("Rule")]
        public FirewallRulesRule[] Rule { get; set; }

        [XmlAttribute]
        public string Executable { get; set; }
    }

    public class FirewallRulesRule
    {
        [XmlAttribute]
        public FirewallRuleDirection Direction { get; set; }

        /// <summary>
        /// This enum has no XmlEnum names, so the serializer writes the member names "TCP" or
        /// "UDP", not the numbers 6 or 17.
        /// </summary>
        [XmlAttribute]
        public FirewallRuleIPProtocol IPProtocol { get; set; }

        /// <summary>
        /// The ports are plain strings and are written as given, with no range check.
        /// </summary>
        [XmlAttribute]
        public string LocalPortMin { get; set; }

        [XmlAttribute]
        public string LocalPortMax { get; set; }

        [XmlAttribute]
        public string RemotePortMin { get; set; }

        [XmlAttribute]
        public string RemotePortMax { get; set; }

        [XmlAttribute]
        public FirewallRuleProfile Profile { get; set; }
    }

    public enum FirewallRuleDirection
    {
        /// <summary>
        /// Written in lowercase, as "in" or "out".
        /// </summary>
        [XmlEnum("in")]
        In,
        [XmlEnum("out")]
        Out
    }

    /// <summary>
    /// The protocols a firewall rule may name; the values are the IP protocol numbers.
    /// </summary>
    public enum FirewallRuleIPProtocol
    {
        TCP = 6,
        UDP = 17
    }

    /// <summary>
    /// All stands for the domain profile alone, AllAndCurrent for several profiles.
    /// </summary>
    public enum FirewallRuleProfile
    {
        /// <summary>
        /// Pick the member by the value it writes. For example, PrivateDomain writes
        /// "domainAndPrivate", and AllAndCurrent writes "all".
        /// </summary>
        [XmlEnum("domain")]
        All,
        [XmlEnum("all")]
        AllAndCurrent,
        [XmlEnum("private")]
        Private,
        [XmlEnum("public")]
        Public,
        [XmlEnum("domainAndPrivate")]
        PrivateDomain
    }
}
