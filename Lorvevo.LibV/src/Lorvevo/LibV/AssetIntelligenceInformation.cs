/*
 * Keeps one AssetIntelligenceProperties element as an ordered list of name and value pairs. The
 * XML constructor fills the list from the element's children, the typed properties read and change
 * it through Get and Set, and ToXmlNode writes it back in the same order under a chosen prefix.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Lorvevo.LibV
{
    /// <summary>
    /// One AssetIntelligenceProperties block of the manifest: the inventory properties the
    /// installer recorded (ProductName, Publisher, InstallDate ...), kept in document order.
    /// </summary>
    public class AssetIntelligenceInformation : AppVPackageObjectBase
    {
        public IList<KeyValuePair<string, string>> Properties { get; private set; }

        public AssetIntelligenceInformation(AppVPackage package)
        {
            SetPackage(package);
            Properties = new List<KeyValuePair<string, string>>();
        }

        internal AssetIntelligenceInformation(XmlNode node, XmlNamespaceManager nsmgr, AppVPackage package)
            : this(package)
        {
            // Only element children are read, so comments and whitespace are skipped. Each child
            // is stored by local name, which drops its prefix. Repeated names are kept as separate
            // entries.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                    Properties.Add(new KeyValuePair<string, string>(child.LocalName, child.InnerText));
            }
        }

        public string ProductName { get { return Get("ProductName"); } set { Set("ProductName", value); } }

        public string ProductVersion { get { return Get("ProductVersion"); } set { Set("ProductVersion", value); } }

        public string SoftwareCode { get { return Get("SoftwareCode"); } set { Set("SoftwareCode", value); } }

        public string Publisher { get { return Get("Publisher"); } set { Set("Publisher", value); } }

        public string UpgradeCode { get { return Get("UpgradeCode"); } set { Set("UpgradeCode", value); } }

        public uint Language
        {
            // A missing or unparsable Language reads as 0, while the version properties return
            // null in that case.
            get { return GetNumber("Language") ?? 0; }
            set { Set("Language", value.ToString(CultureInfo.InvariantCulture)); }
        }

        public uint? VersionMajor
        {
            get { return GetNumber("VersionMajor"); }
            set { Set("VersionMajor", value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null); }
        }

        public uint? VersionMinor
        {
            get { return GetNumber("VersionMinor"); }
            set { Set("VersionMinor", value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null); }
        }

        /// <summary>
        /// When a name occurs more than once, the first entry wins.
        /// </summary>
        private string Get(string name)
        {
            foreach (var property in Properties)
                if (property.Key == name)
                    return property.Value;
            return null;
        }

        private uint? GetNumber(string name)
        {
            uint value;
            // Null text, non-numeric text, negative numbers and values above uint.MaxValue all
            // give null. "1033" gives 1033 and "-1" gives null.
            return uint.TryParse(Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : (uint?)null;
        }

        /// <summary>Replaces the property's value in place, or adds it; null removes it.</summary>
        private void Set(string name, string value)
        {
            // Only the first matching entry is changed. Removing it exposes a later duplicate,
            // which Get then returns.
            for (int i = 0; i < Properties.Count; i++)
            {
                if (Properties[i].Key != name)
                    continue;
                if (value == null)
                    Properties.RemoveAt(i);
                else
                    Properties[i] = new KeyValuePair<string, string>(name, value);
                return;
            }
            // A new name is added at the end, so ToXmlNode writes it last.
            if (value != null)
                Properties.Add(new KeyValuePair<string, string>(name, value));
        }

        internal XmlNode ToXmlNode(string prefix)
        {
            // The element's namespace is looked up from the package's prefix map by the given
            // prefix.
            XmlElement element = GetPackage().AppendElement("AssetIntelligenceProperties", null, GetPackage().GetNamespaceMap()[prefix], prefix);
            foreach (var property in Properties)
                GetPackage().AppendElement(property.Key, element, null, prefix).InnerText = property.Value ?? string.Empty;
            return element;
        }
    }
}
