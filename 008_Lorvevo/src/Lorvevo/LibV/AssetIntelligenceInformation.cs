using System.Collections.Generic;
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
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                    Properties.Add(new KeyValuePair<string, string>(child.LocalName, child.InnerText));
            }
        }

        internal XmlNode ToXmlNode(string prefix)
        {
            XmlElement element = GetPackage().AppendElement("AssetIntelligenceProperties", null, GetPackage().GetNamespaceMap()[prefix], prefix);
            foreach (var property in Properties)
                GetPackage().AppendElement(property.Key, element, null, prefix).InnerText = property.Value ?? string.Empty;
            return element;
        }
    }
}
