using System.Collections.Generic;
using System.Xml;
using Lorvevo.LibV.Data;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// One Library entry of a type library version: its locale and the file paths (one child
    /// element per platform, e.g. Win32Path), kept encoded.
    /// </summary>
    public class ComTypeLibraryPath : AppVPackageObjectBase
    {
        public string Locale { get; set; }

        public IDictionary<string, ParseableString> Paths { get; private set; }

        public ComTypeLibraryPath(AppVPackage package)
        {
            SetPackage(package);
            Paths = new SortedDictionary<string, ParseableString>();
        }

        internal ComTypeLibraryPath(XmlNode node, XmlNamespaceManager nsMgr, AppVPackage package)
            : this(package)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element)
                    continue;
                if (child.LocalName == "Locale")
                    Locale = child.InnerText;
                else
                    Paths[child.LocalName] = new ParseableString(child.InnerText, true, package, ParseContext.VirtualFilesystem);
            }
        }

        internal XmlNode ToXml(string prefix)
        {
            XmlElement element = GetPackage().AppendElement("Library", null, GetPackage().GetNamespaceMap()[prefix], prefix);
            if (Locale != null)
                GetPackage().AppendElement("Locale", element, null, prefix).InnerText = Locale;
            foreach (var path in Paths)
                GetPackage().AppendElement(path.Key, element, null, prefix).InnerText = path.Value.Encoded;
            return element;
        }
    }
}
