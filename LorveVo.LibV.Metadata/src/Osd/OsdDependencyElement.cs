/*
 * Converts a DEPENDENCY XML element to and from a list of SCRIPT children and an optional
 * CLIENTVERSION child that carries a VERSION attribute. GetXmlNode writes each script through
 * OsdScriptElement.GetXmlNode, then CLIENTVERSION, then any unrecognized elements, so scripts
 * always precede CLIENTVERSION whatever the input order was. GetFromXml reads CLIENTVERSION first
 * and then the SCRIPT nodes, reporting each one to the base class between BeginElementParsing and
 * EndElementParsing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LorveVo.LibV.Metadata.Exceptions;


namespace LorveVo.LibV.Metadata.Osd
{
    /// <summary>
    /// Describes the DEPENDENCY element within OSD file. DEPENDENCY element
    /// contains the generic definition of software components that have to be
    /// present in the system for the current package to run properly (live functionality).
    /// </summary> 
    public class OsdDependencyElement : OsdElementBase
    {
		#region Properties
		/// <summary>
		/// The setter accepts null; GetXmlNode then writes no SCRIPT children.
		/// </summary>
		private IList<OsdScriptElement> m_scripts;
		public IList<OsdScriptElement> Scripts
        {
            get { return m_scripts; }
            set { m_scripts = value; }
        }

		private string m_clientVersion;
		public string ClientVersion
        {
            get { return m_clientVersion; }
            set { m_clientVersion = value; }
        }
		#endregion

        public OsdDependencyElement()
        {
            // Starts with an empty list, so Scripts is non-null unless a caller sets it to null.
            m_scripts = new List<OsdScriptElement>();
        }

        #region Parsing (XML <---> OsdDependencyElement)
        internal XmlElement GetXmlNode(XmlDocument document)
        {
			XmlElement DEPENDENCY = document.CreateElement("DEPENDENCY");
            if(m_scripts != null) {
                foreach(OsdScriptElement osdScript in m_scripts) {
                    DEPENDENCY.AppendChild(osdScript.GetXmlNode(document));
                }
            }

			// Optional CLIENTVERSION element may appear at most one time.
			if(!string.IsNullOrEmpty(ClientVersion)) {
				// An empty ClientVersion writes nothing, so an input of VERSION="" is read as ""
				// and is dropped on output.
				XmlElement CLIENTVERSION = document.CreateElement("CLIENTVERSION");

				XmlAttribute attrVersion = document.CreateAttribute("VERSION");
				attrVersion.InnerText = ClientVersion;

				CLIENTVERSION.Attributes.Append(attrVersion);
				DEPENDENCY.AppendChild(CLIENTVERSION);
			}

			AddUnrecognizedElementsBack(DEPENDENCY);
            return DEPENDENCY;
        }

		internal static OsdDependencyElement GetFromXml(XmlNode xmlDependencyElement)
        {
			if(xmlDependencyElement == null) {
                return null;
            }

            OsdDependencyElement osdDependency = new OsdDependencyElement();
            osdDependency.BeginElementParsing(xmlDependencyElement);

			// SelectSingleNode takes only the first CLIENTVERSION, so later duplicates are not
			// reported as processed here.
			XmlNode CLIENTVERSION = xmlDependencyElement.SelectSingleNode("CLIENTVERSION");
			if(CLIENTVERSION != null) {
				XmlAttribute attrVersion = CLIENTVERSION.Attributes["VERSION"];
				// When VERSION is absent ClientVersion becomes null, but the element is still
				// reported as processed.
				osdDependency.ClientVersion = (attrVersion == null) ? null : attrVersion.InnerText;
				osdDependency.ProcessedElement(CLIENTVERSION);
			}

			XmlNodeList scriptNodes = xmlDependencyElement.SelectNodes("SCRIPT");
            if(scriptNodes != null) {
                if(scriptNodes.Count > 0) {
                    // The list is replaced only when at least one SCRIPT exists, with its capacity
                    // preset to the count; for example, 3 nodes give capacity 3. With no SCRIPT
                    // nodes, the empty list from the constructor stays.
                    osdDependency.m_scripts = new List<OsdScriptElement>(scriptNodes.Count);

					foreach(XmlNode node in scriptNodes) {
						// Nodes are converted and reported in document order, so Scripts keeps the
						// input order.
						osdDependency.m_scripts.Add(OsdScriptElement.GetFromXml(node));
						osdDependency.ProcessedElement(node);
                    }
                }
            }

            osdDependency.EndElementParsing();
            return osdDependency;
        }
        #endregion
    }
}
