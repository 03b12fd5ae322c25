/*
 * Records which children and attributes of a parsed XML element a derived OSD element did not
 * consume, so they can be written back when the element is serialised. A derived Parse calls
 * BeginElementParsing with the source node, then ProcessedElement or ProcessedAttribute for each
 * part it handled, then EndElementParsing, which moves comment children into XmlComments.
 * Serialise later calls AddUnrecognizedElementsBack on the newly built element. The lists belong
 * to the instance and are replaced on each BeginElementParsing call.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LorveVo.LibV.Metadata.Exceptions;

namespace LorveVo.LibV.Metadata.Osd
{
    public abstract class OsdElementBase
    {
        #region Properties

        /// <summary>
        /// Contains all comments that were discovered in the element's structure.
        /// </summary>
        public IList<string> XmlComments { get; set; }

        /// <summary>
        /// OSD subsyntax elements may contain various other elements that are not part of the OSD standard.
        /// These should be blindly copied from the XML source and re-generated back on the output.
        /// </summary>
        public IList<XmlNode> UnrecognizedNodes { get; private set; }

        /// <summary>
        /// OSD subsyntax elements may contain also unrecognized attributes that will be used temporarily
        /// during the load phase. They will be deleted afterwards.
        /// </summary>
        public IList<XmlAttribute> UnrecognizedAttributes { get; private set; }

        #endregion

        #region Protected implementation

        /// <summary>
        /// With a null node all lists stay null, so EndElementParsing and the node and attribute
        /// part of AddUnrecognizedElementsBack do nothing.
        /// </summary>
        protected void BeginElementParsing(XmlNode thisElement)
        {
            if (thisElement == null)
                return;

            UnrecognizedNodes = new List<XmlNode>(thisElement.ChildNodes.Count);
            UnrecognizedAttributes = new List<XmlAttribute>((thisElement.Attributes != null) ? thisElement.Attributes.Count : 0);

            // Any list assigned through the public setter is discarded here; EndElementParsing
            // needs a list it can add to.
            XmlComments = new List<string>();
            foreach (XmlNode childNode in thisElement.ChildNodes)
            {
                // Filter out #text nodes because these are useless for us anyway.
                if (!childNode.LocalName.Equals("#text"))
                {
                    UnrecognizedNodes.Add(childNode);
                }
            }

            if (thisElement.Attributes != null)
            {
                foreach (XmlAttribute childAttribute in thisElement.Attributes)
                {
                    UnrecognizedAttributes.Add(childAttribute);
                }
            }
        }

        protected void ProcessedElement(XmlNode processedElement)
        {
            if (UnrecognizedNodes == null)
                return;
            if (processedElement == null)
                return;
            if (!UnrecognizedNodes.Contains(processedElement))
                return;

            UnrecognizedNodes.Remove(processedElement);
        }

        /// <summary>
        /// A null argument is ignored, as happens when Parse passes an attribute missing from the
        /// source. Matching uses reference identity, so the attribute object taken from the same
        /// source node must be passed.
        /// </summary>
        protected void ProcessedAttribute(XmlAttribute processedAttribute)
        {
            if (UnrecognizedAttributes == null)
                return;
            if (processedAttribute == null)
                return;
            if (!UnrecognizedAttributes.Contains(processedAttribute))
                return;

            UnrecognizedAttributes.Remove(processedAttribute);
        }

        protected void EndElementParsing()
        {
            if (UnrecognizedNodes == null)
                return;

            // Comments are gathered first and removed in a second loop, because removing from a
            // list while enumerating it throws.
            IList<XmlNode> toDelete = new List<XmlNode>();
            foreach (XmlNode unrecognizedNode in UnrecognizedNodes)
            {
                if (unrecognizedNode is XmlComment)
                {
                    toDelete.Add(unrecognizedNode);

                    if (unrecognizedNode.Value != null)
                    {
                        XmlComments.Add(unrecognizedNode.Value);
                    }
                }
            }
            foreach (XmlNode node in toDelete)
            {
                UnrecognizedNodes.Remove(node);
            }
        }

        protected void AddUnrecognizedElementsBack(XmlElement parent)
        {
            if (parent == null)
                return;
            if (parent.OwnerDocument == null)
                return;

            // Comments are appended before the other unrecognized children, so a comment that
            // followed a child element in the source comes out ahead of it.
            if (XmlComments != null)
            {
                foreach (string comment in XmlComments)
                {
                    try
                    {
                        // A comment that cannot be created or appended is dropped silently, while
                        // node and attribute failures below are wrapped in OsdFileException.
                        XmlComment commentNode = parent.OwnerDocument.CreateComment(comment);
                        parent.AppendChild(commentNode);
                    }
                    catch (Exception)
                    {
                        // Shorter to catch blindly here
                    }
                }
            }

            // Both lists are set together in BeginElementParsing, so an element that was never
            // parsed gets back only its comments.
            if (UnrecognizedNodes == null)
                return;
            if (UnrecognizedAttributes == null)
                return;

            foreach (XmlNode child in UnrecognizedNodes)
            {
                try
                {
                    // A deep import copies the node into the target document, since a node owned
                    // by the source document cannot be appended directly.
                    XmlNode childImportedNode = parent.OwnerDocument.ImportNode(child, true);
                    parent.AppendChild(childImportedNode);
                }
                catch (Exception ex)
                {
                    throw new OsdFileException("Failed to add unknown XML node to OSD document.", ex);
                }
            }
            foreach (XmlAttribute attribute in UnrecognizedAttributes)
            {
                try
                {
                    XmlNode childImportedAttribute = parent.OwnerDocument.ImportNode(attribute, true);
                    // Append removes any attribute of the same name already on the parent, so a
                    // leftover attribute would replace one written by Serialise.
                    parent.Attributes.Append((XmlAttribute)childImportedAttribute);
                }
                catch (Exception ex)
                {
                    throw new OsdFileException("Failed to add unknown XML attribute to OSD document.", ex);
                }
            }
        }

        #endregion
    }
}
