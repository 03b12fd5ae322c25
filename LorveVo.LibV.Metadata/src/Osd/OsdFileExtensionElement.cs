/*
 * Holds one file-extension association from an OSD document and converts it between an object and
 * a FILEEXTENSION XML element. The scalar settings travel as attributes, while the shell-new flag
 * lives in a nested SHELLNEW child. FromXmlNode turns the PROGID attribute into a reference to an
 * OsdProgIdElement taken from a list the caller parsed earlier. ToXmlElement writes back only that
 * element's Id.
 */
namespace LorveVo.LibV.Metadata.Osd
{
    using System.Collections.Generic;
    using System.Xml;

    public class OsdFileExtensionElement : OsdElementBase
    {
        /// <summary>
        /// This is not a constructor parameter, so it stays false unless FromXmlNode finds a
        /// SHELLNEW element whose ENABLED attribute parses as a boolean.
        /// </summary>
        private bool inShellNewMenu;
        /// <summary>
        /// Null means the OVERRIDDEN attribute was absent, and it is then omitted on write.
        /// </summary>
        private bool? overridden;
        private string extension;
        private OsdProgIdElement progId;
        private string perceivedType;
        private string contentType;
        public bool InShellNewMenu { get { return this.inShellNewMenu; } set { this.inShellNewMenu = value; } }
        public bool? Overridden { get { return this.overridden; } set { this.overridden = value; } }
        public string Extension { get { return this.extension; } set { this.extension = value; } }
        /// <summary>
        /// Read-only: the linked prog id can only be set through the constructor.
        /// </summary>
        public OsdProgIdElement ProgId { get { return this.progId; } }
        public string PerceivedType { get { return this.perceivedType; } set { this.perceivedType = value; } }
        public string ContentType { get { return this.contentType; } set { this.contentType = value; } }
        public OsdFileExtensionElement (string @extension, OsdProgIdElement progId, string perceivedType, string contentType, bool? overridden)
        {
            this.extension = @extension;
            this.progId = progId;
            this.perceivedType = perceivedType;
            this.contentType = contentType;
            this.overridden = overridden;
        }

        internal XmlElement ToXmlElement (XmlDocument document)
        {
            XmlElement element = document.CreateElement ("FILEEXTENSION");
            // Each optional attribute is written only when its value is non-null, so a null field
            // round-trips as an absent attribute.
            if (this.extension != null) {
                XmlAttribute extAttribute = document.CreateAttribute ("EXT");
                extAttribute.InnerText = this.extension;
                element.Attributes.Append (extAttribute);
            }

            if (this.progId != null) {
                XmlAttribute progIdAttribute = document.CreateAttribute ("PROGID");
                progIdAttribute.InnerText = this.progId.Id;
                element.Attributes.Append (progIdAttribute);
            }

            if (this.perceivedType != null) {
                XmlAttribute perceivedTypeAttribute = document.CreateAttribute ("PERCEIVEDTYPE");
                perceivedTypeAttribute.InnerText = this.perceivedType;
                element.Attributes.Append (perceivedTypeAttribute);
            }

            if (this.contentType != null) {
                XmlAttribute contentTypeAttribute = document.CreateAttribute ("CONTENTTYPE");
                contentTypeAttribute.InnerText = this.contentType;
                element.Attributes.Append (contentTypeAttribute);
            }

            if (this.overridden != null) {
                XmlAttribute overriddenAttribute = document.CreateAttribute ("OVERRIDDEN");
                // A bool? holding a value prints as "True" or "False", upper-cased here to "TRUE"
                // or "FALSE"; bool.TryParse in FromXmlNode accepts either casing.
                overriddenAttribute.InnerText = this.overridden.ToString ().ToUpper ();
                element.Attributes.Append (overriddenAttribute);
            }

            // SHELLNEW is written even when the flag is false, in that case as ENABLED="FALSE".
            XmlElement shellNewElement = document.CreateElement ("SHELLNEW");
            XmlAttribute enabledAttribute = document.CreateAttribute ("ENABLED");
            enabledAttribute.InnerText = this.inShellNewMenu.ToString ().ToUpper ();
            shellNewElement.Attributes.Append (enabledAttribute);
            element.AppendChild (shellNewElement);
            this.AddUnrecognizedElementsBack (element);
            return element;
        }

        /// <summary>
        /// Expects a non-null progIds list, which is enumerated to resolve the PROGID attribute;
        /// OsdFileAssociationsElement passes an empty list when it has no prog ids.
        /// </summary>
        internal static OsdFileExtensionElement FromXmlNode (XmlNode node, IList<OsdProgIdElement> progIds)
        {
            if (node == null)
                return null;

            XmlAttribute extAttribute = node.Attributes ["EXT"];
            string extensionValue = extAttribute == null ? null : extAttribute.InnerText;
            XmlAttribute progIdAttribute = node.Attributes ["PROGID"];
            string progIdValue = progIdAttribute == null ? null : progIdAttribute.InnerText;
            XmlAttribute overriddenAttribute = node.Attributes ["OVERRIDDEN"];

            // An OVERRIDDEN attribute that is present but not a boolean, such as "yes", still
            // yields false rather than null, since TryParse leaves parsedOverridden false on
            // failure.
            bool? overriddenValue = null;
            if (overriddenAttribute != null) {
                bool parsedOverridden = false;
                bool.TryParse (overriddenAttribute.InnerText, out parsedOverridden);
                overriddenValue = parsedOverridden;
            }

            XmlAttribute perceivedTypeAttribute = node.Attributes ["PERCEIVEDTYPE"];
            XmlAttribute contentTypeAttribute = node.Attributes ["CONTENTTYPE"];
            string perceivedTypeValue = perceivedTypeAttribute == null ? null : perceivedTypeAttribute.InnerText;
            string contentTypeValue = contentTypeAttribute == null ? null : contentTypeAttribute.InnerText;
            // The first prog id whose Id equals the PROGID text exactly, with case-sensitive
            // matching, wins. With no PROGID attribute or no match, the element keeps a null
            // ProgId, and ToXmlElement then writes no PROGID attribute.
            OsdProgIdElement matchingProgId = null;
            foreach (OsdProgIdElement candidate in progIds)
                if (candidate.Id.Equals (progIdValue)) {
                    matchingProgId = candidate;
                    break;
                }

            OsdFileExtensionElement result = new OsdFileExtensionElement (extensionValue, matchingProgId, perceivedTypeValue, contentTypeValue, overriddenValue);
            // BeginElementParsing runs only once the object exists. Each attribute read above,
            // including absent ones that are therefore null, is then passed to ProcessedAttribute
            // before EndElementParsing.
            result.BeginElementParsing (node);
            result.ProcessedAttribute (extAttribute);
            result.ProcessedAttribute (progIdAttribute);
            result.ProcessedAttribute (overriddenAttribute);
            result.ProcessedAttribute (perceivedTypeAttribute);
            result.ProcessedAttribute (contentTypeAttribute);
            XmlNode shellNewNode = node.SelectSingleNode ("SHELLNEW");
            if (shellNewNode != null) {
                XmlAttribute enabledAttribute = shellNewNode.Attributes ["ENABLED"];
                bool enabled = false;
                // inShellNewMenu changes only when ENABLED exists and parses; a missing or
                // malformed value leaves it false, and the SHELLNEW node is passed to
                // ProcessedElement either way.
                if (enabledAttribute != null && bool.TryParse (enabledAttribute.InnerText, out enabled))
                    result.inShellNewMenu = enabled;
                result.ProcessedElement (shellNewNode);
            }

            result.EndElementParsing ();
            return result;
        }
    }
}
