/*
 * Models an Explorer bar plugin extension. It adds a Registration/ExplorerBar block with a
 * required Id and optional per-bitness Location entries to the base class XML, and the XML
 * constructor reads the matching paths back into Configuration32 and Configuration64. Comparison,
 * equality, hashing and cloning all go through ToXml with an empty prefix, so an instance's
 * identity is its serialized text.
 */
namespace Lorvevo.LibV.IntegrationSubsystems {
    #region Using
    using System;
    using System.Xml;
    using global::Helpers;
    using Lorvevo.LibV.Data;
    using Lorvevo.LibV.Exceptions;
    #endregion


    public class ExplorerBarBrowserPluginExtension : BrowserPluginExtension, IComparable<ExplorerBarBrowserPluginExtension>, IEquatable<ExplorerBarBrowserPluginExtension>, ICloneable {
        // Properties
        public ExplorerBarBrowserPluginConfiguration Configuration32 { get; set; }
        public ExplorerBarBrowserPluginConfiguration Configuration64 { get; set; }
        /// <summary>
        /// Serializes with an empty prefix. CompareTo and GetHashCode both use this text, and it is
        /// rebuilt on every call.
        /// </summary>
        internal string GetXmlString() {
            return this.ToXml("").OuterXml;
        }

        internal override XmlNode ToXml(string b = "appvsp2") {
            XmlElement element = (XmlElement) base.ToXml(b);
            // Locates the Registration element the base class wrote, with the package's attached
            // namespace manager. The ExplorerBar block goes under that element.
            XmlNode registrationNode = element.SelectSingleNode("appvsp2:Registration", this.GetPackage().GetAttachedData());
            XmlElement explorerBarNode = this.GetPackage().AppendElement("ExplorerBar", registrationNode, null, "appv");
            ComGuid id = base.Id;
            // Serializing fails on an empty id. Instances built with the public constructor need
            // Id set before they can be compared, hashed or cloned.
            if (id.IsEmptyGuid) {
                throw new AppExtensionEncodingException("ExplorerBarBrowserPluginExtension requires a valid id!");
            }
            XmlHelper.SetInnerText(this.GetPackage().AppendElement("Id", explorerBarNode, null, "appv"), base.Id.ToString());
            // The Location element is skipped entirely when both bitness configurations are null.
            if ((this.Configuration32 != null) || (this.Configuration64 != null)) {
                XmlElement locationNode = this.GetPackage().AppendElement("Location", explorerBarNode, null, "appv");
                if (this.Configuration32 != null) {
                    XmlHelper.AppendChild(locationNode, this.Configuration32.ToXmlForBitness(BrowserPluginBitness.Bitness32, "appvsp2"), null, true);
                }
                if (this.Configuration64 != null) {
                    XmlHelper.AppendChild(locationNode, this.Configuration64.ToXmlForBitness(BrowserPluginBitness.Bitness64, "appvsp2"), null, true);
                }
            }
            return element;
        }

        // Methods
        public ExplorerBarBrowserPluginExtension(AppVPackage package) : base(package, BrowserPluginType.ExplorerBar) {
        }

        /// <summary>
        /// A missing Id element throws. Each of the x86 and x64 locations is optional and creates
        /// its configuration only when present.
        /// </summary>
        internal ExplorerBarBrowserPluginExtension(XmlNode n, XmlNamespaceManager manager, AppVPackage pkg, ApplicationsSubsystem apps, string fromEncoded = null) : base(n, manager, pkg, apps, BrowserPluginType.ExplorerBar, fromEncoded) {
            XmlNode idNode = n.SelectSingleNode("appv1.1:Registration/appv1.1:ExplorerBar/appv1.1:Id", manager);
            if (idNode == null) {
                throw new MissingAppxManifestElementException("Id");
            }
            base.Id = new ComGuid(idNode.InnerText);
            XmlNode location32Node = n.SelectSingleNode("appv1.1:Registration/appv1.1:ExplorerBar/appv1.1:Location/appv1.1:x86", manager);
            if (location32Node != null) {
                this.Configuration32 = new ExplorerBarBrowserPluginConfiguration(pkg, location32Node, manager);
            }
            XmlNode location64Node = n.SelectSingleNode("appv1.1:Registration/appv1.1:ExplorerBar/appv1.1:Location/appv1.1:x64", manager);
            if (location64Node != null) {
                this.Configuration64 = new ExplorerBarBrowserPluginConfiguration(pkg, location64Node, manager);
            }
        }

        public bool Equals(ExplorerBarBrowserPluginExtension other) {
            return (this.CompareTo(other) == 0);
        }

        /// <summary>
        /// Culture-invariant comparison of the two serialized strings.
        /// </summary>
        public int CompareTo(ExplorerBarBrowserPluginExtension other) {
            return string.Compare(this.GetXmlString(), other.GetXmlString(), StringComparison.InvariantCulture);
        }

        public ExplorerBarBrowserPluginExtension Clone() {
            return ((ICloneable) this).Clone() as ExplorerBarBrowserPluginExtension;
        }

        /// <summary>
        /// Copies by serializing this instance and parsing the result with the XML constructor,
        /// passing the same SourceConfiguration. The COM classes are then copied through the base
        /// helper.
        /// </summary>
        object ICloneable.Clone() {
            XmlNode template = this.ToXml("");
            ExplorerBarBrowserPluginExtension extension = new ExplorerBarBrowserPluginExtension(template, this.GetPackage().GetAttachedData(), this.GetPackage(), this.GetPackage().IntegrationSubsystems.ApplicationsSubsystem.Internal, base.SourceConfiguration);
            base.CloneComClasses(extension);
            return extension;
        }

        /// <summary>
        /// Built from the same text Equals compares, which keeps equal instances hashing equally.
        /// </summary>
        public override int GetHashCode() {
            return this.GetXmlString().GetHashCode();
        }

        /// <summary>
        /// Returns false for null or any other type before the typed comparison runs.
        /// </summary>
        public override bool Equals(object obj) {
            if (!(obj is ExplorerBarBrowserPluginExtension)) {
                return false;
            }
            return this.Equals((ExplorerBarBrowserPluginExtension) obj);
        }
    }
}
