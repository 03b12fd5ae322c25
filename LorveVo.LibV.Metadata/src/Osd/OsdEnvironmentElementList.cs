/*
 * Wraps a list of environment variables as an ENVLIST element whose ENVIRONMENT children each map
 * to one OsdEnvironmentElement. ToXml writes the items in list order and then adds the base
 * class's unrecognized content back. FromXml builds the list between BeginElementParsing and
 * EndElementParsing and marks each child as processed.
 */
using System.Xml;
using System.Collections.Generic;

namespace LorveVo.LibV.Metadata.Osd
  {
    internal sealed class OsdEnvironmentElementList : OsdElementBase
      {
        private IList<OsdEnvironmentElement> _environmentElements;

        internal IList<OsdEnvironmentElement> EnvironmentElements
          {
            get
              {
                return _environmentElements;
              }
            set
              {
                _environmentElements = value;
              }
          }

        /// <summary>
        /// Starts with an empty list so that FromXml can add to EnvironmentElements without
        /// creating one first.
        /// </summary>
        internal OsdEnvironmentElementList()
          {
            _environmentElements = new List<OsdEnvironmentElement>();
          }

        internal XmlElement ToXml(XmlDocument xmlDocument)
          {
            XmlElement e = xmlDocument.CreateElement("ENVLIST");

            // The setter accepts null, and in that case this writes an empty ENVLIST element
            // instead of failing.
            if (_environmentElements != null)
              {
                foreach (OsdEnvironmentElement e2 in _environmentElements)
                  {
                    e.AppendChild(e2.ToXml(xmlDocument));
                  }
              }

            AddUnrecognizedElementsBack(e);

            return e;
          }

        internal static OsdEnvironmentElementList FromXml(XmlNode node)
          {
            if (node == null)
                return null;

            OsdEnvironmentElementList anOsdEnvironmentElementList = new OsdEnvironmentElementList();

            anOsdEnvironmentElementList.BeginElementParsing(node);

            // Selects only direct ENVIRONMENT children, in document order; when there are none,
            // the parsed list stays empty rather than null.
            XmlNodeList l = node.SelectNodes("ENVIRONMENT");

            foreach (XmlNode n in l)
              {
                anOsdEnvironmentElementList.EnvironmentElements.Add(OsdEnvironmentElement.FromXml(n));
                anOsdEnvironmentElementList.ProcessedElement(n);
              }

            anOsdEnvironmentElementList.EndElementParsing();

            return anOsdEnvironmentElementList;
          }
      }
  }
