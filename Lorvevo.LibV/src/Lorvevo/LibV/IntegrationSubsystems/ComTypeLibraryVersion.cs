/*
 * Wraps one type library Version element of a package manifest. The parsing constructor reads
 * VersionNumber, Name, Flags, HelpDirectory and each Library child, and ToXml writes them back
 * under the namespace chosen by prefix. Each Library child becomes a ComTypeLibraryPath, whose own
 * ToXml output is nested under Libraries. The parsing constructor chains to the public one, so
 * HelpDirectory and LibraryPaths are set before parsing or serializing touches them.
 */
namespace Lorvevo.LibV.IntegrationSubsystems
{
	using System;
    using System.Collections.Generic;
	using System.Xml;
	using System.Linq;
	using System.Globalization;
	using Exceptions;
	using Data;

    /// <summary>
    /// Wrapper around a COM type library version
    /// </summary>
    public class ComTypeLibraryVersion
        : AppVPackageObjectBase
    {
        /// <summary>
        /// The version string for this library
        /// </summary>
        public string Version
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name associated with this library
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type library flags for this library version
        /// </summary>
        public TypeLibraryFlags? Flags
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the directory where the help files are saved for this library
        /// </summary>
        public ParseableString HelpDirectory
        {
            get;
            private set;
        }

        /// <summary>
        /// Collection of all of the paths where the type library can be located
        /// </summary>
        public IList<ComTypeLibraryPath> LibraryPaths
        {
            get;
            internal set;
        }

        /// <summary>
        /// The prefix is looked up in the package's namespace map for the Version element.
        /// ComTypeLibrary passes its own prefix in, and this method passes it on to each library
        /// path.
        /// </summary>
        internal XmlNode ToXml(string targetNamespacePrefix = "appv")
        {
            XmlElement typeLibraryVersionNode = GetPackage().AppendElement("Version", null, GetPackage().GetNamespaceMap()[targetNamespacePrefix], "appv");

            // VersionNumber is always emitted; the other children appear only when they hold a
            // value.
            GetPackage().AppendElement("VersionNumber", typeLibraryVersionNode, null, "appv").InnerText = Version;

            if (!String.IsNullOrEmpty(Name))
            {
                GetPackage().AppendElement("Name", typeLibraryVersionNode, null, "appv").InnerText = Name;
            }

            if (Flags.HasValue)
            {
                // Flags are written as the unsigned decimal of the enum value, so flags parsed
                // from "5" are written back as "5".
                GetPackage().AppendElement("Flags", typeLibraryVersionNode, null, "appv").InnerText = ((uint)Flags.Value).ToString(CultureInfo.InvariantCulture);
            }

            if (!HelpDirectory.IsNull)
            {
                global::Helpers.XmlHelper.SetValue(GetPackage().AppendElement("HelpDirectory", typeLibraryVersionNode, null, "appv"), HelpDirectory.Encoded);
            }

            // With no paths, the Libraries element is left out rather than written empty.
            if (LibraryPaths.Count > 0)
            {
                XmlElement librariesNode = GetPackage().AppendElement("Libraries", typeLibraryVersionNode, null, "appv");

                foreach (ComTypeLibraryPath libPath in LibraryPaths)
                {
                    librariesNode.AppendChild(libPath.ToXml(targetNamespacePrefix));
                }
            }

            return typeLibraryVersionNode;
        }

        /// <summary>
        /// Constructs a new COM type library manifest wrapper
        /// </summary>
        public ComTypeLibraryVersion(AppVPackage package)
        {
            SetPackage(package);
            HelpDirectory = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            LibraryPaths = new List<ComTypeLibraryPath>(2);
        }

        internal ComTypeLibraryVersion(XmlNode manifestNode, XmlNamespaceManager nsMgr, AppVPackage package)
            : this(package)
        {
            foreach (XmlNode node in manifestNode.ChildNodes)
            {
                switch (node.LocalName)
                {
                    case "VersionNumber":
                        Version = node.InnerText;
                        break;
                    case "Name":
                        Name = node.InnerText;
                        break;
                    case "Flags":
                        uint flags = 0;
                        // Text that is not an unsigned 32-bit integer, such as "-1" or "0x5",
                        // throws instead of leaving Flags unset.
                        if (!UInt32.TryParse(node.InnerText, out flags))
                        {
                            throw new InvalidAppxManifestElementDataException("appv:Flags");
                        }

                        Flags = (TypeLibraryFlags)flags;
                        break;
                    case "HelpDirectory":
                        HelpDirectory.Encoded = node.InnerText;
                        break;
                    case "Libraries":
                        // This only creates a fresh list sized to the number of Libraries
                        // children, for example capacity 3 for three Library elements. The paths
                        // themselves are added after this loop.
                        LibraryPaths = new List<ComTypeLibraryPath>(node.ChildNodes.Count);
                        break;
                }
            }

            // This runs after the switch loop, so paths land in the list created for Libraries.
            // Only Library children in the appv namespace count, and with none the list stays
            // empty.
            XmlNodeList libPathNodes = manifestNode.SelectNodes("appv:Libraries/appv:Library", nsMgr);
            if (libPathNodes == null || libPathNodes.Count == 0)
            {
                return;
            }

            foreach (XmlNode libPathNode in libPathNodes)
            {
                // Each path is parsed by ComTypeLibraryPath from its own node and kept in manifest
                // order.
                var libPath = new ComTypeLibraryPath(libPathNode, nsMgr, package);
                LibraryPaths.Add(libPath);
            }
        }
    }
}
