/*
 * Represents a browser toolbar plugin identified by a COM-style id. It extends the base
 * BrowserPlugin element with a ToolBand entry holding that id and optional x86 and x64 locations
 * built from ToolbarBrowserPluginConfiguration. Equality, ordering and hashing all compare the
 * serialized XML. A clone is produced by serializing this entry and parsing the result back.
 */
using System;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ToolbarBrowserPluginExtension : BrowserPluginExtension, IComparable<ToolbarBrowserPluginExtension>, IEquatable<ToolbarBrowserPluginExtension>, ICloneable
    {
        /// <summary>
        /// Each configuration is optional and becomes an x86 or x64 child of Location.
        /// </summary>
        public ToolbarBrowserPluginConfiguration Configuration32 { get; set; }
        public ToolbarBrowserPluginConfiguration Configuration64 { get; set; }

        /// <summary>
        /// Serializes with an empty prefix; this string is what comparison, equality and hashing
        /// work on.
        /// </summary>
        internal string ToXmlString() { return this.ToXml("").OuterXml; }
 
        internal override XmlNode ToXml(string nsPrefix = "appvsp2")
        {
            XmlElement singleBrowserPluginNode = (XmlElement) base.ToXml(nsPrefix);
            // Looks up the Registration element created by the base ToXml, using the package's
            // attached data as the namespace manager.
            XmlNode singleBrowserPluginRegistrationNode = singleBrowserPluginNode.SelectSingleNode("appvsp2:Registration", this.GetPackage().GetAttachedData());

            XmlElement toolBandEntryNode = GetPackage().AppendElement("ToolBand", singleBrowserPluginRegistrationNode, null, "appv");
            // The base Id must be set to a non-empty guid before serializing, or encoding fails.
            if (this.Id.IsEmptyGuid)
            {
                throw new AppExtensionEncodingException("ToolbarBrowserPluginExtension requires a valid id!");
            }
            XmlHelper.AppendText(GetPackage().AppendElement("Id", toolBandEntryNode, null, "appv"), this.Id.ToString());

            // Location is written only when at least one configuration exists, with x86 placed
            // before x64.
            if (this.Configuration32 != null || this.Configuration64 != null)
            {
                XmlElement locationNode = GetPackage().AppendElement("Location", toolBandEntryNode, null, "appv");
                if (this.Configuration32 != null)
                {
                    XmlHelper.InsertChild(locationNode, Configuration32.ToXmlForBitness(BrowserPluginBitness.Bitness32, "appvsp2"), null, true);
                }
                if (this.Configuration64 != null)
                {
                    XmlHelper.InsertChild(locationNode, Configuration64.ToXmlForBitness(BrowserPluginBitness.Bitness64, "appvsp2"), null, true);
                }
            }

            return singleBrowserPluginNode;
        }

        public ToolbarBrowserPluginExtension(AppVPackage package)
            : base(package, BrowserPluginType.Toolbar)
        { }

        /// <summary>
        /// The base constructor runs first and records the COM ids and the application. The
        /// ToolBand Id element is required and is parsed into the inherited Id, while both Location
        /// children are optional.
        /// </summary>
        internal ToolbarBrowserPluginExtension(XmlNode singleToolbarBrowserPluginAppExtensionNode, XmlNamespaceManager nsManager, AppVPackage package, ApplicationsSubsystem appSubsystem, string sourceConfiguration = null)
            : base(singleToolbarBrowserPluginAppExtensionNode, nsManager, package, appSubsystem, BrowserPluginType.Toolbar, sourceConfiguration)
        {

            XmlNode idNode = singleToolbarBrowserPluginAppExtensionNode.SelectSingleNode("appv1.1:Registration/appv1.1:ToolBand/appv1.1:Id", nsManager);
            if (idNode == null)
            {
                throw new MissingAppxManifestElementException("Id");
            }
            this.Id = new ComGuid(idNode.InnerText);

            XmlNode location32Node = singleToolbarBrowserPluginAppExtensionNode.SelectSingleNode("appv1.1:Registration/appv1.1:ToolBand/appv1.1:Location/appv1.1:x86", nsManager);
            if (location32Node != null)
            {
                this.Configuration32 = new ToolbarBrowserPluginConfiguration(package, location32Node, nsManager);
            }

            XmlNode location64Node = singleToolbarBrowserPluginAppExtensionNode.SelectSingleNode("appv1.1:Registration/appv1.1:ToolBand/appv1.1:Location/appv1.1:x64", nsManager);
            if (location64Node != null)
            {
                this.Configuration64 = new ToolbarBrowserPluginConfiguration(package, location64Node, nsManager);
            }
        }

        #region IEquatable and IComparable Support
            public bool Equals(ToolbarBrowserPluginExtension other)
            {
                return this.CompareTo(other) == 0;
            }

            /// <summary>
            /// Ordering uses the invariant culture on the full XML text, and each call serializes
            /// both entries again.
            /// </summary>
            public int CompareTo(ToolbarBrowserPluginExtension other)
            {
                return string.Compare(this.ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
            }
        #endregion

        #region ICloneable Support
            public ToolbarBrowserPluginExtension Clone()
            {
                return (this as ICloneable).Clone() as ToolbarBrowserPluginExtension;
            }

            /// <summary>
            /// Rebuilds the entry from its own XML through the parsing constructor, then sets the
            /// COM classes, because parsing stores only their ids.
            /// </summary>
            Object ICloneable.Clone()
            {
                XmlNode newData = this.ToXml("");
                ToolbarBrowserPluginExtension newItem = new ToolbarBrowserPluginExtension(newData, this.GetPackage().GetAttachedData(), this.GetPackage(), this.GetPackage().IntegrationSubsystems.ApplicationsSubsystem.Internal, this.SourceConfiguration);

                CloneComClasses(newItem);
                return newItem;
            }
        #endregion

        #region Object Overrides
            /// <summary>
            /// The hash is taken from the same XML string that Equals compares.
            /// </summary>
            public override int GetHashCode()
            {
                return this.ToXmlString().GetHashCode();
            }

            /// <summary>
            /// Returns false for null and for any object of another type.
            /// </summary>
            public override bool Equals(Object obj)
            {
                return !(obj is ToolbarBrowserPluginExtension) ? false : this.Equals((ToolbarBrowserPluginExtension)obj);
            }
        #endregion

    }
}
