/*
 * Represents one font entry of a package. It is read from a child of an appv:Fonts element and
 * written back as an appv Font element. Comparison, equality and hashing all work on the
 * serialized XML string, so two instances are equal exactly when they would write identical XML.
 * Clone also round-trips through that XML: ToXmlNode builds a node and the XML constructor reads
 * it back into a new instance.
 */
using System;
using System.Xml;
using Helpers;
using Lorvevo.LibV.Data;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    ///   Represents a font extension of a package.
    /// </summary>
    public class VirtualFontExtension : AppVExtensionItem,
                                        IComparable<VirtualFontExtension>,
                                        IEquatable<VirtualFontExtension>,
                                        ICloneable
    {
        #region Constructors

        public VirtualFontExtension(AppVPackage package)
        {
            // Registers the owning package, which ToXmlNode and Clone later read back through
            // GetPackage.
            SetPackage(package);
            // FontPath starts with no value and is parsed in the virtual filesystem context; the
            // XML constructor then overwrites its encoded form.
            FontPath = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }

        internal VirtualFontExtension(AppVPackage owner, XmlNode node, XmlNamespaceManager ns, string sourceConfiguration = null)
            : this(owner)
        {
            SourceConfiguration = sourceConfiguration;

            // A missing Path attribute leaves FontPath at the empty value set by the chained
            // constructor.
            if (XmlHelper.HasAttribute(node, "Path")) {
                FontPath.Encoded = XmlHelper.GetAttribute(node, "Path", null);
            }

            if (XmlHelper.HasAttribute(node, "DelayLoad")) {
                var delayLoad = XmlHelper.GetAttribute(node, "DelayLoad", null);
                bool val;
                // bool.TryParse accepts only "true" or "false" in any letter case, so a value such
                // as "1" or "yes" raises the manifest exception.
                if (!bool.TryParse(delayLoad, out val)) {
                    throw new Exceptions.InvalidAppxManifestAttributeDataException("DelayLoad");
                }
                // When the attribute is absent, IsDelayLoaded stays null, and ToXmlNode then omits
                // DelayLoad instead of writing "false".
                IsDelayLoaded = val;
            }
        }

        #endregion

        #region Properties

        public ParseableString FontPath { get; private set; }

        public bool? IsDelayLoaded { get; set; }

        #endregion

        #region Methods

        internal string GetXmlString()
        {
            return this.ToXmlNode("appv").OuterXml;
        }

        internal XmlNode ToXmlNode(string @namespace = "appv")
        {
            // The namespace URI is looked up by the given key, but the element prefix is always
            // "appv".
            var node = GetPackage().AppendElement("Font", null, GetPackage().GetNamespaceMap()[@namespace], "appv");

            XmlHelper.SetAttribute(node, "Path", FontPath.Encoded, null);

            if (IsDelayLoaded != null) {
                XmlHelper.SetAttribute(node, "DelayLoad", IsDelayLoaded.Value ? "true" : "false", null);
            }

            return node;
        }

        static internal void LoadFonts(XmlNode node, XmlNamespaceManager ns, AppVPackage owner, FontsSubsystem ss, string sourceConfiguration = null)
        {
            // Only direct children of appv:Fonts under the given node are read, and every child
            // element becomes a font whatever its name.
            var fontNodes = node.SelectNodes("appv:Fonts/*", ns);
            if (fontNodes == null || fontNodes.Count == 0)
            {
                return;
            }

            foreach (XmlNode fontNode in fontNodes)
            {
                var font  = new VirtualFontExtension(owner, fontNode, ns, sourceConfiguration);
                ss.Fonts.Add(font);
            }
        }
        #endregion

        #region Interfaces

        #region IComparable<VirtualFontExtension>

        int IComparable<VirtualFontExtension>.CompareTo(VirtualFontExtension other)
        {
            // Orders by the serialized XML text, so fonts sort first by their encoded Path and
            // then by DelayLoad.
            return string.Compare(GetXmlString(), other.GetXmlString(), StringComparison.InvariantCulture);
        }

        #endregion

        #region IEquatable<VirtualFontExtension>
        bool IEquatable<VirtualFontExtension>.Equals(VirtualFontExtension other)
        {
            return ((IComparable<VirtualFontExtension>)this).CompareTo(other) == 0;
        }
        #endregion
        #region ICloneable

        public object Clone()
        {
            var fontNode = ToXmlNode("appv");
            return new VirtualFontExtension(GetPackage(), fontNode, GetPackage().GetAttachedData());
        }
        #endregion
        #region object

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Hashes the same XML string that Equals compares, so equal fonts always get equal
            // hash codes.
            return GetXmlString().GetHashCode();
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            // A null argument or an object of another type is never equal.
            if (!(obj is VirtualFontExtension))
            {
                return false;
            }
            var other = (VirtualFontExtension)obj;
            return ((IComparable<VirtualFontExtension>)this).CompareTo(other) == 0;
        }
        #endregion
        #endregion

    }
}
