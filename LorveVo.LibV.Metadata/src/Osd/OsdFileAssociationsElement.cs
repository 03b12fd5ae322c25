/*
 * Models the file-association block of an OSD document and converts it to and from XML.
 * FromXmlNode reads the PROGIDLIST child first and then FILEEXTENSIONLIST. It hands the freshly
 * parsed prog ids to each extension so that the extension's PROGID attribute can be linked to an
 * object. ToXmlElement writes the two lists back in the same order. Parsing runs between
 * BeginElementParsing and EndElementParsing, with each consumed list node passed to
 * ProcessedElement in between.
 */
namespace LorveVo.LibV.Metadata.Osd
{
    using System.Collections.Generic;
    using System.Xml;

    public class OsdFileAssociationsElement : OsdElementBase
    {
        private IList<OsdProgIdElement> progIdList;
        private IList<OsdFileExtensionElement> fileExtensions;
        public IList<OsdProgIdElement> ProgIdList { get { return this.progIdList; } set { this.progIdList = value; } }
        public IList<OsdFileExtensionElement> FileExtensions { get { return this.fileExtensions; } set { this.fileExtensions = value; } }
        /// <summary>
        /// Both lists start empty rather than null, so a parsed element whose XML lacks a list
        /// still yields an empty list, not null.
        /// </summary>
        public OsdFileAssociationsElement ()
        {
            this.fileExtensions = new List<OsdFileExtensionElement> ();
            this.progIdList = new List<OsdProgIdElement> ();
        }

        internal XmlElement ToXmlElement (XmlDocument document)
        {
            XmlElement element = document.CreateElement ("MGMT_FILEASSOCIATIONS");
            // A null list leaves its wrapper out entirely, while an empty list still writes an
            // empty PROGIDLIST element; prog ids are always written before extensions.
            if (this.progIdList != null) {
                XmlElement progIdListElement = document.CreateElement ("PROGIDLIST");
                foreach (OsdProgIdElement progId in this.progIdList)
                    progIdListElement.AppendChild (progId.ToXmlElement (document));
                element.AppendChild (progIdListElement);
            }

            if (this.fileExtensions != null) {
                XmlElement extensionListElement = document.CreateElement ("FILEEXTENSIONLIST");
                foreach (OsdFileExtensionElement fileExtension in this.fileExtensions)
                    extensionListElement.AppendChild (fileExtension.ToXmlElement (document));
                element.AppendChild (extensionListElement);
            }

            this.AddUnrecognizedElementsBack (element);
            return element;
        }

        internal static OsdFileAssociationsElement FromXmlNode (XmlNode node)
        {
            if (node == null)
                return null;

            OsdFileAssociationsElement result = new OsdFileAssociationsElement ();
            result.BeginElementParsing (node);
            // Prog ids must be parsed before extensions, because the extension loop below matches
            // PROGID attributes against this list.
            XmlNode progIdListNode = node.SelectSingleNode ("PROGIDLIST");
            if (progIdListNode != null) {
                result.progIdList = new List<OsdProgIdElement> ();
                // Only direct PROGID children are read; when PROGIDLIST is present but holds none,
                // progIdList becomes a fresh empty list.
                XmlNodeList progIdNodes = progIdListNode.SelectNodes ("PROGID");
                if (progIdNodes.Count > 0)
                    foreach (XmlNode progIdNode in progIdNodes)
                        result.progIdList.Add (OsdProgIdElement.FromXmlNode (progIdNode));
                result.ProcessedElement (progIdListNode);
            }

            XmlNode extensionListNode = node.SelectSingleNode ("FILEEXTENSIONLIST");
            if (extensionListNode != null) {
                result.fileExtensions = new List<OsdFileExtensionElement> ();
                XmlNodeList extensionNodes = extensionListNode.SelectNodes ("FILEEXTENSION");
                if (extensionNodes != null && extensionNodes.Count > 0) {
                    // Extensions are resolved against the prog ids parsed above. For example, a
                    // FILEEXTENSION with PROGID="A" gets the OsdProgIdElement whose Id is "A", or
                    // no prog id when PROGIDLIST holds no such entry.
                    IList<OsdProgIdElement> progIds = new List<OsdProgIdElement> ();
                    if (result.progIdList != null)
                        progIds = result.progIdList;
                    foreach (XmlNode extensionNode in extensionNodes)
                        result.fileExtensions.Add (OsdFileExtensionElement.FromXmlNode (extensionNode, progIds));
                }

                result.ProcessedElement (extensionListNode);
            }

            result.EndElementParsing ();
            return result;
        }
    }
}
