using System;
using LorveVo.LibV.Metadata.Exceptions;
using LorveVo.LibV.Metadata.Structures;
using System.Xml;

namespace LorveVo.LibV.Metadata.Osd
{
    /// <summary>
    /// OsdVmElement provides object based view on a metadata defining virtual machine. It defines 
    /// type of the virtual machine and subsystem if target depends on subsystem support.
    /// </summary>

    public class OsdVmElement : OsdElementBase
    {
        #region Attributes with accessors

        private OsdVmType m_Type;
        private OsdSubsystemType m_Subsystem;

        /// <summary>
        /// Gets or sets type of the target/glue.
        /// </summary>

        public OsdVmType Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }
        
        /// <summary>
        /// Defines what kind of subsystem this type depends on.
        /// </summary>
        public OsdSubsystemType Subsystem
        {
            get { return m_Subsystem; }
            set { m_Subsystem = value; }
        }
        
        #endregion

        /// <summary>
        /// Creates element with specific virtual machine type and its subsystem.
        /// </summary>
        /// <param name="vmType">Virtual machine type.</param>
        /// <param name="subsystemType">Subsystem type to which this virtual machine type implementation depends</param>

        public OsdVmElement(OsdVmType vmType, OsdSubsystemType subsystemType)
        {
            m_Type = vmType;
            m_Subsystem = subsystemType;
        }



        /// <summary>
        /// Converts metadata into the XML element.
        /// </summary>
        /// <param name="document">Specification of the document that will be used to create xml element.</param>
        /// <returns>Xml element based on the obect format and the payload of the element.</returns>
        internal XmlElement ToXmlElement(XmlDocument document)
        {
            XmlElement xmlelement = document.CreateElement("VM");
            XmlAttribute xmlattribute = document.CreateAttribute("VALUE");
            // The VM type is written with its enum name in its original case. Parse uses a
            // case-sensitive Enum.Parse, so the two must match.
            xmlattribute.InnerText = m_Type.ToString();
            xmlelement.Attributes.Append(xmlattribute);

            // NotSpecified means there is no SUBSYSTEM child element, which is also what Parse
            // assumes when that child is absent.
            if (m_Subsystem != OsdSubsystemType.NotSpecified)
            {
                XmlElement xmlelement2 = document.CreateElement("SUBSYSTEM");
                XmlAttribute xmlattribute2 = document.CreateAttribute("VALUE");
                // The subsystem name is written in lower case. Parse passes the text through Ⴀ.Ⴜ.Ⴓ
                // before its case-sensitive Enum.Parse.
                xmlattribute2.InnerText = m_Subsystem.ToString().ToLowerInvariant();
                xmlelement2.Attributes.Append(xmlattribute2);
                xmlelement.AppendChild(xmlelement2);
            }

            AddUnrecognizedElementsBack(xmlelement);
            return xmlelement;
        }


        /// <summary>
        /// Parses xml element to create object defining virtual machine element.
        /// </summary>
        /// <param name="node">Xml element defining virtual machine element.</param>
        /// <returns>Returns object representing virtual machine element. Null is returned in case the parameter is unspecified.</returns>

        internal static OsdVmElement Parse(XmlNode node)
        {
            if (node == null)
                return null;

            // Win32 is only a placeholder here. A missing or invalid VALUE throws below, so this
            // default is never returned.
            OsdVmType osdvmtype = OsdVmType.Win32;
            OsdSubsystemType osdsubsystemtype = OsdSubsystemType.NotSpecified;
            XmlAttribute xmlattribute = node.Attributes["VALUE"];
            // A missing VALUE attribute makes xmlattribute null. The resulting
            // NullReferenceException is caught and wrapped in OsdFileException together with
            // unknown names.
            try
            {
                osdvmtype = (OsdVmType) Enum.Parse(typeof(OsdVmType), xmlattribute.InnerText);
            }
            catch (Exception ex)
            {
                throw new OsdFileException("Cannot parse VM VALUE attribute as being valid VM type.", ex);
            }

            XmlNode xmlnode1 = node.SelectSingleNode("SUBSYSTEM");
            if (xmlnode1 != null)
            {
                try
                {
                    // A SUBSYSTEM element without a VALUE attribute also fails here and is
                    // reported as OsdFileException.
                    osdsubsystemtype = (OsdSubsystemType) Enum.Parse(typeof(OsdSubsystemType), Ⴀ.Ⴜ.Ⴓ(xmlnode1.Attributes["VALUE"].InnerText));
                }
                catch (Exception ex)
                {
                    throw new OsdFileException("Cannot parse VM SUBSYSTEM attribute as being valid subsystem type.", ex);
                }
            }

            OsdVmElement osdvmelement = new OsdVmElement(osdvmtype, osdsubsystemtype);
            osdvmelement.BeginElementParsing(node);
            osdvmelement.ProcessedAttribute(xmlattribute);
            // xmlnode1 may be null when there is no SUBSYSTEM element, so ProcessedElement
            // receives null in that case.
            osdvmelement.ProcessedElement(xmlnode1);
            osdvmelement.EndElementParsing();
            return osdvmelement;
        }
    }
}
