using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using LorveVo.LibV.Metadata.Exceptions;


namespace LorveVo.LibV.Metadata.Osd
{
    /// <summary>
    /// Class for representation of the DEPENDENCIES section in the OSD file.
    /// This section is used for describing software components that are
    /// in fact required for proper (live) functionality of the current distribution
    /// package. While the purpose of dedicated MSI / CAB or other file
    /// implemenations is to handle dependencies during the initial installation
    /// of the current software distribution package, the dependencies section
    /// of the OSD file is primarily used when current package is not the only
    /// software distribution package has to be delivered to target computer.
    /// </summary>
    public class OsdDependenciesElement : OsdElementBase
    {
        #region Properties
        private IList<OsdDscCodebaseElement> _dynamicSuiteCompositionCodebases;
        /// <summary>
        /// Gets the collection of software distribution packages described
        /// by DynamicSuiteComposition codebases.
        /// </summary>
        public IList<OsdDscCodebaseElement> DynamicSuiteCompositionCodebases
        {
            get { return _dynamicSuiteCompositionCodebases; }
        } 
        #endregion

        public OsdDependenciesElement()
        {
            _dynamicSuiteCompositionCodebases = new List<OsdDscCodebaseElement>();
        }

        #region Parsing (XML <---> OsdDependenciesElement)
        /// <summary>
        /// Codebases are written in list order, followed by any unrecognized content that was kept
        /// from parsing.
        /// </summary>
        internal  XmlElement GetXmlNode(XmlDocument document)
        {
			XmlElement DEPENDENCIES = document.CreateElement("DEPENDENCIES");
            if(_dynamicSuiteCompositionCodebases != null) {
                foreach(OsdDscCodebaseElement osdDynamicSuiteCompositionCodebase in _dynamicSuiteCompositionCodebases) {
                    DEPENDENCIES.AppendChild(osdDynamicSuiteCompositionCodebase.GetXmlNode(document));
                }
            }

			AddUnrecognizedElementsBack(DEPENDENCIES);
            return DEPENDENCIES;
        }

        /// <summary>
        /// Returns null for a null node. Every CODEBASE child becomes an OsdDscCodebaseElement, and
        /// with none present the collection stays as the empty list from the constructor.
        /// </summary>
        internal static OsdDependenciesElement GetFromXml(XmlNode xmlDependenciesElement)
        {
			if(xmlDependenciesElement == null) {
                return null;
            }

            OsdDependenciesElement osdDependencies = new OsdDependenciesElement();
            osdDependencies.BeginElementParsing(xmlDependenciesElement);

            XmlNodeList codebaseNodes = xmlDependenciesElement.SelectNodes("CODEBASE");
            if(codebaseNodes != null) {
                if(codebaseNodes.Count > 0) {
                    // The list is replaced rather than added to, sized to match the number of
                    // nodes found.
                    osdDependencies._dynamicSuiteCompositionCodebases = new List<OsdDscCodebaseElement>(codebaseNodes.Count);

					foreach(XmlNode node in codebaseNodes) {
						osdDependencies._dynamicSuiteCompositionCodebases.Add(OsdDscCodebaseElement.GetFromXml(node));
						osdDependencies.ProcessedElement(node);
                    }
                }
            }

            osdDependencies.EndElementParsing();
            return osdDependencies;
        }
        #endregion
    }
}
