/*
 * Represents a browser context menu plugin that is identified by a name instead of a COM id. It
 * extends the base BrowserPlugin element with a BrowserContextMenu entry holding the name and
 * optional x86 and x64 locations. Equality, ordering and hashing all compare the serialized XML. A
 * clone is made by serializing this entry and parsing the result back, then copying the COM
 * classes.
 */
using System;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ShortcutMenuBrowserPluginExtension : BrowserPluginExtension, IComparable<ShortcutMenuBrowserPluginExtension>, IEquatable<ShortcutMenuBrowserPluginExtension>, ICloneable
    {
        /// <summary>
        /// These members hide the base properties with new rather than override them. Only access
        /// through this type throws. Code typed as BrowserPluginExtension, including the base ToXml
        /// and CloneComClasses, still reads the base values.
        /// </summary>
        public new ComClass ImplementingClass32 {
            get
            {
                throw new NotSupportedException("Shortcut menu extension do not use COM");
            }
        }

        public new ComClass ImplementingClass64
        {
            get
            {
                throw new NotSupportedException("Shortcut menu extension do not use COM");
            }
        }
        public new ComGuid Id
        {
            get
            {
                throw new NotSupportedException("Shortcut menu extension do not use COM -based id");
            }
        }
        /// <summary>
        /// Each configuration is optional and becomes an x86 or x64 child of Location.
        /// </summary>
        public ShortcutMenuBrowserPluginConfiguration Configuration32 { get; set; }
        public ShortcutMenuBrowserPluginConfiguration Configuration64 { get; set; }
        /// <summary>
        /// Must be non-empty for ToXml to succeed; the parsing constructor always sets it from the
        /// Id element.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Serializes with an empty prefix; this string is the basis of comparison, equality and
        /// hashing.
        /// </summary>
        internal string ToXmlString() { return this.ToXml("").OuterXml; }

        internal override XmlNode ToXml(string nsPrefix = "appvsp2")
        {
            XmlElement singleBrowserPluginNode = (XmlElement) base.ToXml(nsPrefix);
            // Finds the Registration element created by the base ToXml so that the context menu
            // entry goes inside it.
            XmlNode singleBrowserPluginRegistrationNode = singleBrowserPluginNode.SelectSingleNode("appvsp2:Registration", GetPackage().GetAttachedData());

            XmlElement shortcutMenuEntryNode = GetPackage().AppendElement("BrowserContextMenu", singleBrowserPluginRegistrationNode, null, "appv");
            if (string.IsNullOrEmpty(Name)) {
                throw new AppExtensionEncodingException("ShortcutMenuBrowserPluginExtension requires name that is not null or empty!");
            }
            XmlHelper.AppendText(GetPackage().AppendElement("Id", shortcutMenuEntryNode, null, "appv"), Name);

            // A Location element appears only when at least one configuration is set, with x86
            // written before x64.
            if (this.Configuration32 != null || this.Configuration64 != null)
            {
                XmlElement locationNode = GetPackage().AppendElement("Location", shortcutMenuEntryNode, null, "appv");
                if (this.Configuration32 != null)
                {
                    XmlHelper.InsertChild(locationNode, Configuration32.BuildXmlNode(BrowserPluginBitness.Bitness32, "appvsp2"), null, true);
                }
                if (this.Configuration64 != null)
                {
                    XmlHelper.InsertChild(locationNode, Configuration64.BuildXmlNode(BrowserPluginBitness.Bitness64, "appvsp2"), null, true);
                }
            }

            return singleBrowserPluginNode;
        }

        public ShortcutMenuBrowserPluginExtension(AppVPackage package)
            : base(package, BrowserPluginType.ShortcutMenu)
        { }

        /// <summary>
        /// The base constructor runs first and records the COM ids and the application. The
        /// Registration/BrowserContextMenu/Id element is required, while both Location children are
        /// optional.
        /// </summary>
        internal ShortcutMenuBrowserPluginExtension(XmlNode singleShortcutMenuBrowserPluginAppExtensionNode, XmlNamespaceManager nsManager, AppVPackage package, ApplicationsSubsystem appSubsystem, string sourceConfiguration = null)
            : base(singleShortcutMenuBrowserPluginAppExtensionNode, nsManager, package, appSubsystem, BrowserPluginType.ShortcutMenu, sourceConfiguration)
        {
            XmlNode nameNode = singleShortcutMenuBrowserPluginAppExtensionNode.SelectSingleNode("appv1.1:Registration/appv1.1:BrowserContextMenu/appv1.1:Id", nsManager);
            if (nameNode == null)
            {
                throw new MissingAppxManifestElementException("Id");
            }
            this.Name = nameNode.InnerText;

            XmlNode location32Node = singleShortcutMenuBrowserPluginAppExtensionNode.SelectSingleNode("appv1.1:Registration/appv1.1:BrowserContextMenu/appv1.1:Location/appv1.1:x86", nsManager);
            if (location32Node != null)
            {
                this.Configuration32 = new ShortcutMenuBrowserPluginConfiguration(package, location32Node, nsManager);
            }

            XmlNode location64Node = singleShortcutMenuBrowserPluginAppExtensionNode.SelectSingleNode("appv1.1:Registration/appv1.1:BrowserContextMenu/appv1.1:Location/appv1.1:x64", nsManager);
            if (location64Node != null)
            {
                this.Configuration64 = new ShortcutMenuBrowserPluginConfiguration(package, location64Node, nsManager);
            }
        }

        #region IEquatable and IComparable Support
            /// <summary>
            /// Two entries are equal when their serialized XML strings compare equal.
            /// </summary>
            public bool Equals(ShortcutMenuBrowserPluginExtension other)
            {
                return CompareTo(other) == 0;
            }

            /// <summary>
            /// Each call serializes both entries again, so repeated comparisons, for example during
            /// a sort, rebuild the XML every time.
            /// </summary>
            public int CompareTo(ShortcutMenuBrowserPluginExtension other)
            {
                return string.Compare(this.ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
            }
        #endregion

        #region ICloneable Support
            public ShortcutMenuBrowserPluginExtension Clone()
            {
                return (this as ICloneable).Clone() as ShortcutMenuBrowserPluginExtension;
            }

            /// <summary>
            /// Rebuilds the entry from its own XML through the parsing constructor with the same
            /// SourceConfiguration, then sets the COM classes directly, because the parsed copy
            /// holds only their ids.
            /// </summary>
            Object ICloneable.Clone()
            {
                XmlNode newData = this.ToXml("");
                ShortcutMenuBrowserPluginExtension newItem = new ShortcutMenuBrowserPluginExtension(newData, this.GetPackage().GetAttachedData(), this.GetPackage(), this.GetPackage().IntegrationSubsystems.ApplicationsSubsystem.Internal, this.SourceConfiguration);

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
                if (!(obj is ShortcutMenuBrowserPluginExtension))
                {
                    return false;
                }
                return Equals((ShortcutMenuBrowserPluginExtension)obj);
            }
        #endregion
    }
}
