/*
 * Holds one x86 or x64 location entry of a browser helper object: a name, a Register flag and an
 * optional flag that is stored either as a dword element or as a string element. The XML
 * constructor reads these values from a bitness node, and ToXmlNode writes them back as a new x86
 * or x64 element. The useStringFormat flag is set while parsing and read while writing, so an
 * entry keeps the element form it was read in.
 */
namespace Lorvevo.LibV.IntegrationSubsystems {
    #region Using
    using System.Xml;
    using global::Helpers;
    using Lorvevo.LibV.Data;
    using Lorvevo.LibV.Exceptions;
    #endregion


    public class BrowserHelperObjectBrowserPluginConfiguration : AppVPackageObjectBase {
        // Fields

        private string name;
        private bool register;
        /// <summary>
        /// Null means neither NoExplorerDword nor NoExplorerStr was present, and ToXmlNode then
        /// writes neither element.
        /// </summary>
        private bool? doNotRunInExplorer;
        /// <summary>
        /// Set only when NoExplorerStr was parsed. When true, ToXmlNode writes NoExplorerStr
        /// instead of NoExplorerDword.
        /// </summary>
        private bool useStringFormat;

        // Properties
        public string Name {
            get {
                return this.name;
            }
            set {
                this.name = value;
            }
        }

        public bool Register {
            get {
                return this.register;
            }
            set {
                this.register = value;
            }
        }

        public bool? DoNotRunInExplorer {
            get {
                return this.doNotRunInExplorer;
            }
            set {
                this.doNotRunInExplorer = value;
            }
        }

        // Methods
        public BrowserHelperObjectBrowserPluginConfiguration(AppVPackage package) {
            base.SetPackage(package);
            // Register defaults to true. The XML constructor overrides it only when the node
            // carries a Register attribute.
            this.Register = true;
        }

        /// <summary>
        /// Chains to the public constructor first, so the package is attached and Register is
        /// already true before any element is read.
        /// </summary>
        internal BrowserHelperObjectBrowserPluginConfiguration(AppVPackage pkg, XmlNode node, XmlNamespaceManager manager) : this(pkg) {
            XmlNode nameNode = node.SelectSingleNode("appv1.1:Name", manager);
            if (nameNode != null) {
                this.Name = nameNode.InnerText;
            }
            XmlNode noExplorerDwordNode = node.SelectSingleNode("appv1.1:NoExplorerDword", manager);
            if (noExplorerDwordNode != null) {
                uint noExplorerDword = 0;
                // Only the value 1 maps to true. For example "0" or "2" gives false, and "-1" or
                // "yes" fails uint.TryParse and throws with the raw text.
                if (!uint.TryParse(noExplorerDwordNode.InnerText, out noExplorerDword)) {
                    throw new InvalidAppxManifestElementDataException("NoExplorerDword", noExplorerDwordNode.InnerText);
                }
                this.DoNotRunInExplorer = noExplorerDword == 1;
            }
            // When both elements are present, this one is read second and its value wins. The
            // entry is then marked to use the string form on output.
            XmlNode noExplorerStrNode = node.SelectSingleNode("appv1.1:NoExplorerStr", manager);
            if (noExplorerStrNode != null) {
                uint noExplorerStr = 0;
                if (!uint.TryParse(noExplorerStrNode.InnerText, out noExplorerStr)) {
                    throw new InvalidAppxManifestElementDataException("NoExplorerStr", noExplorerStrNode.InnerText);
                }
                this.DoNotRunInExplorer = noExplorerStr == 1;
                this.SetUseStringFormat(true);
            }
            if (XmlHelper.HasAttribute(node, "Register")) {
                bool result = false;
                // bool.TryParse accepts "true" or "false" in any letter case. Values such as "1"
                // or "yes" throw with the attribute's raw text.
                if (!bool.TryParse(XmlHelper.GetAttribute(node, "Register", null), out result)) {
                    throw new InvalidAppxManifestAttributeDataException("Register", XmlHelper.GetAttribute(node, "Register", null));
                }
                this.Register = result;
            }
        }

        /// <summary>
        /// Builds the bitness element in the namespace mapped to nsPrefix. The extension classes
        /// then append the returned element to their Location element.
        /// </summary>
        internal XmlNode ToXmlNode(BrowserPluginBitness bitness, string nsPrefix = "appvsp2") {
            XmlElement bitSpecificNode = this.GetPackage().AppendElement((bitness == BrowserPluginBitness.Bitness32) ? "x86" : "x64", null, this.GetPackage().GetNamespaceMap()[nsPrefix], "appv");
            // Written in lower case, which the constructor's bool.TryParse reads back unchanged.
            XmlHelper.SetAttribute(bitSpecificNode, "Register", this.Register ? "true" : "false", null);
            if (this.Name != null) {
                this.GetPackage().AppendElement("Name", bitSpecificNode, null, "appv").InnerText = this.Name;
            }
            // The flag is written as "1" or "0" in whichever element it was parsed from. New
            // instances default to the dword form.
            if (this.DoNotRunInExplorer.HasValue) {
                if (this.GetUseStringFormat()) {
                    this.GetPackage().AppendElement("NoExplorerStr", bitSpecificNode, null, "appv").InnerText = (this.DoNotRunInExplorer.Value == true) ? "1" : "0";
                }
                else {
                    this.GetPackage().AppendElement("NoExplorerDword", bitSpecificNode, null, "appv").InnerText = (this.DoNotRunInExplorer.Value == true) ? "1" : "0";
                }
            }
            return bitSpecificNode;
        }

        internal bool GetUseStringFormat() {
            return this.useStringFormat;
        }

        internal void SetUseStringFormat(bool v) {
            this.useStringFormat = v;
        }
    }
}
