/*
 * Maps one environment variable to and from an ENVIRONMENT XML element, keeping the name in the
 * VARIABLE attribute and the value as the element's text. ToXml and FromXml mirror each other, and
 * both go through OsdElementBase helpers for content this class does not read itself.
 */
using System.Xml;

namespace LorveVo.LibV.Metadata.Osd
  {
    public class OsdEnvironmentElement : OsdElementBase
      {
        protected string _variable;
        private string _value;

        public string Name
          {
            get
              {
                return _variable;
              }
            set
              {
                _variable = value;
              }
          }

        public string Value
          {
            get
              {
                return _value;
              }
            set
              {
                _value = value;
              }
          }

        public OsdEnvironmentElement(string variableName, string variableValue)
          {
            _variable = variableName;
            _value = variableValue;
          }

        internal XmlElement ToXml(XmlDocument xmlDocument)
          {
            XmlElement e = xmlDocument.CreateElement("ENVIRONMENT");
            XmlAttribute a = xmlDocument.CreateAttribute("VARIABLE");
            a.InnerText = _variable;
            e.Attributes.Append(a);

            // A null or empty value writes no text, so reading the element back yields an empty
            // string instead of null; for example, Value null is read back as "".
            if (!string.IsNullOrEmpty(_value))
              {
                e.InnerText = _value;
              }

            AddUnrecognizedElementsBack(e);

            return e;
          }

        internal static OsdEnvironmentElement FromXml(XmlNode node)
          {
            if (node == null)
                return null;

            XmlAttribute a = node.Attributes["VARIABLE"];
            string var = a.InnerText;
            // InnerText joins the text of every descendant node, so any nested markup inside
            // ENVIRONMENT is flattened into one value string.
            string val = node.InnerText;

            OsdEnvironmentElement anOsdEnvironmentElement = new OsdEnvironmentElement(var, val);

            // The VARIABLE attribute is reported as processed between BeginElementParsing and
            // EndElementParsing, the same begin, mark, end order that
            // OsdEnvironmentElementList.FromXml follows for its children.
            anOsdEnvironmentElement.BeginElementParsing(node);
            anOsdEnvironmentElement.ProcessedAttribute(a);
            anOsdEnvironmentElement.EndElementParsing();

            return anOsdEnvironmentElement;
          }
      }
  }
