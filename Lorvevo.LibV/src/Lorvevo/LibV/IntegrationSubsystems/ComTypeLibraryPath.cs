/*
 * Holds one Library entry of a type library: a locale id and the 32-bit and 64-bit paths, read
 * from an XML node and written back by ToXml. Both paths are created empty in the public
 * constructor, and the XML constructor chains to it so they exist before child elements assign
 * their Encoded text.
 */
using System.Globalization;
using System.Xml;
using Lorvevo.LibV.Data;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// One Library entry of a type library version: its locale (LCID) and the library's
    /// 32-bit and 64-bit file paths.
    /// </summary>
    public class ComTypeLibraryPath : AppVPackageObjectBase
    {
        public ushort Lcid { get; set; }

        public ParseableString Path32 { get; private set; }

        public ParseableString Path64 { get; private set; }

        /// <summary>
        /// Every instance starts with both paths empty and tied to the package, in the
        /// virtual-filesystem parse context.
        /// </summary>
        public ComTypeLibraryPath(AppVPackage package)
        {
            SetPackage(package);
            Path32 = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            Path64 = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }

        /// <summary>
        /// Unknown child elements are skipped, and a missing Lcid element leaves Lcid at 0.
        /// </summary>
        internal ComTypeLibraryPath(XmlNode node, XmlNamespaceManager nsMgr, AppVPackage package)
            : this(package)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.LocalName)
                {
                    case "Lcid":
                        ushort lcid;
                        // Text outside 0 to 65535 or not a plain integer, such as "-1" or "70000",
                        // fails the parse and throws instead of storing a value.
                        if (!ushort.TryParse(child.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out lcid))
                            throw new Exceptions.InvalidAppxManifestElementDataException("appv:Lcid", child.InnerText);
                        Lcid = lcid;
                        break;
                    case "Win32Path":
                        Path32.Encoded = child.InnerText;
                        break;
                    case "Win64Path":
                        Path64.Encoded = child.InnerText;
                        break;
                }
            }
        }

        internal XmlNode ToXml(string prefix)
        {
            // The Library element is created in the namespace mapped to the prefix, and its
            // children carry the same prefix.
            XmlElement element = GetPackage().AppendElement("Library", null, GetPackage().GetNamespaceMap()[prefix], prefix);
            // Lcid is always written, so a locale that was never read is written as "0".
            GetPackage().AppendElement("Lcid", element, null, prefix).InnerText = Lcid.ToString(CultureInfo.InvariantCulture);
            // Empty paths produce no element, so an entry read without Win64Path is written back
            // without one.
            if (!Path32.IsEmpty)
                GetPackage().AppendElement("Win32Path", element, null, prefix).InnerText = Path32.Encoded;
            if (!Path64.IsEmpty)
                GetPackage().AppendElement("Win64Path", element, null, prefix).InnerText = Path64.Encoded;
            return element;
        }
    }
}
