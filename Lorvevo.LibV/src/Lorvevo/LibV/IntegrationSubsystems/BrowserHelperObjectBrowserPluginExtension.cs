/*
 * Models a browser helper object plugin extension. It adds a Registration/BrowserHelperObject
 * block with an Id and optional x86 and x64 Location entries to the XML the base class produces,
 * and the XML constructor reads the same paths back into Configuration32 and Configuration64.
 * Equality, ordering, hashing and cloning all serialize the object through ToXml with an empty
 * prefix and work on that result. As a result, two instances compare equal exactly when their
 * serialized text matches.
 */
namespace Lorvevo.LibV.IntegrationSubsystems {
    #region Using
    using System;
    using System.Xml;
    using global::Helpers;
    using Lorvevo.LibV.Data;
    using Lorvevo.LibV.Exceptions;
    #endregion


    public class BrowserHelperObjectBrowserPluginExtension : BrowserPluginExtension, IComparable<BrowserHelperObjectBrowserPluginExtension>, IEquatable<BrowserHelperObjectBrowserPluginExtension>, ICloneable {
        // Properties
        public BrowserHelperObjectBrowserPluginConfiguration Configuration32 { get; set; }
        public BrowserHelperObjectBrowserPluginConfiguration Configuration64 { get; set; }
        /// <summary>
        /// Produces the text used for comparison and hashing. Each call rebuilds the whole XML, so
        /// it reflects the current property values.
        /// </summary>
        internal string GetXmlString() {
            return this.ToXml("").OuterXml;
        }

        internal override XmlNode ToXml(string b = "appvsp2") {
            XmlElement element = (XmlElement) base.ToXml(b);
            // Finds the Registration element created by the base serialization, using the
            // package's attached namespace manager. The BrowserHelperObject block is then appended
            // under it.
            XmlNode registrationNode = element.SelectSingleNode("appvsp2:Registration", this.GetPackage().GetAttachedData());
            XmlElement browserHelperObjectNode = this.GetPackage().AppendElement("BrowserHelperObject", registrationNode, null, "appv");
            ComGuid id = base.Id;
            // An empty id is rejected while serializing. An instance made with the public
            // constructor therefore cannot be compared, hashed or cloned until Id is set.
            if (id.IsEmptyGuid) {
                throw new AppExtensionEncodingException("BrowserHelperObjectBrowserPluginExtension requires a valid id!");
            }
            XmlHelper.SetInnerText(this.GetPackage().AppendElement("Id", browserHelperObjectNode, null, "appv"), base.Id.ToString());
            // Location is written only if at least one bitness has a configuration, so an
            // extension that has only an id gets no empty Location element.
            if ((this.Configuration32 != null) || (this.Configuration64 != null)) {
                XmlElement locationNode = this.GetPackage().AppendElement("Location", browserHelperObjectNode, null, "appv");
                if (this.Configuration32 != null) {
                    XmlHelper.AppendChild(locationNode, this.Configuration32.ToXmlNode(BrowserPluginBitness.Bitness32, "appvsp2"), null, true);
                }
                if (this.Configuration64 != null) {
                    XmlHelper.AppendChild(locationNode, this.Configuration64.ToXmlNode(BrowserPluginBitness.Bitness64, "appvsp2"), null, true);
                }
            }
            return element;
        }

        // Methods
        public BrowserHelperObjectBrowserPluginExtension(AppVPackage package) : base(package, BrowserPluginType.BrowserHelperObject) {
        }

        /// <summary>
        /// Id is required and read from its element text. Each Location child is optional, and a
        /// missing one leaves the matching configuration null.
        /// </summary>
        internal BrowserHelperObjectBrowserPluginExtension(XmlNode n, XmlNamespaceManager manager, AppVPackage pkg, ApplicationsSubsystem apps, string fromEncoded = null) : base(n, manager, pkg, apps, BrowserPluginType.BrowserHelperObject, fromEncoded) {
            XmlNode idNode = n.SelectSingleNode("appv1.1:Registration/appv1.1:BrowserHelperObject/appv1.1:Id", manager);
            if (idNode == null) {
                throw new MissingAppxManifestElementException("Id");
            }
            base.Id = new ComGuid(idNode.InnerText);
            XmlNode location32Node = n.SelectSingleNode("appv1.1:Registration/appv1.1:BrowserHelperObject/appv1.1:Location/appv1.1:x86", manager);
            if (location32Node != null) {
                this.Configuration32 = new BrowserHelperObjectBrowserPluginConfiguration(pkg, location32Node, manager);
            }
            XmlNode location64Node = n.SelectSingleNode("appv1.1:Registration/appv1.1:BrowserHelperObject/appv1.1:Location/appv1.1:x64", manager);
            if (location64Node != null) {
                this.Configuration64 = new BrowserHelperObjectBrowserPluginConfiguration(pkg, location64Node, manager);
            }
        }

        public bool Equals(BrowserHelperObjectBrowserPluginExtension other) {
            return (this.CompareTo(other) == 0);
        }

        /// <summary>
        /// The order comes from culture-invariant comparison of the serialized XML text, so any
        /// difference in element content, order or attributes separates two instances.
        /// </summary>
        public int CompareTo(BrowserHelperObjectBrowserPluginExtension other) {
            return string.Compare(this.GetXmlString(), other.GetXmlString(), StringComparison.InvariantCulture);
        }

        public BrowserHelperObjectBrowserPluginExtension Clone() {
            return ((ICloneable) this).Clone() as BrowserHelperObjectBrowserPluginExtension;
        }

        /// <summary>
        /// Cloning round-trips through XML. The object is serialized and parsed back with the XML
        /// constructor, carrying over SourceConfiguration, and the base helper then copies the COM
        /// classes onto the new instance.
        /// </summary>
        object ICloneable.Clone() {
            XmlNode template = this.ToXml("");
            BrowserHelperObjectBrowserPluginExtension extension = new BrowserHelperObjectBrowserPluginExtension(template, this.GetPackage().GetAttachedData(), this.GetPackage(), this.GetPackage().IntegrationSubsystems.ApplicationsSubsystem.Internal, base.SourceConfiguration);
            base.CloneComClasses(extension);
            return extension;
        }

        /// <summary>
        /// Hashes the same serialized text that Equals compares, so instances that are equal also
        /// hash equally.
        /// </summary>
        public override int GetHashCode() {
            return this.GetXmlString().GetHashCode();
        }

        /// <summary>
        /// Any object of another type, including null, is unequal.
        /// </summary>
        public override bool Equals(object obj) {
            if (!(obj is BrowserHelperObjectBrowserPluginExtension)) {
                return false;
            }
            return this.Equals((BrowserHelperObjectBrowserPluginExtension) obj);
        }
    }
}
