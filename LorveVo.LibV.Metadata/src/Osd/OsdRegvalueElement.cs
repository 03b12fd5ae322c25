/*
 * Represents a REGVALUE element of an OSD document: a typed, named registry value whose data is
 * the element's text. GetXmlElement writes NAME and REGTYPE attributes plus the text, and
 * FromXmlNode reverses this, calling the parsing helpers in Begin, Processed, End order.
 */
using System;
using System.Xml;

using LorveVo.LibV.Metadata.Structures;

namespace LorveVo.LibV.Metadata.Osd
{
    /// <remarks>Based on the OSD Schema 1.0</remarks>
    public class OsdRegvalueElement: OsdElementBase
    {
        #region Fields
        protected OsdRegistryValueType _valueType;

        protected string _name;

        string _data;
        #endregion

        #region Properties
        public OsdRegistryValueType ValueType
        {
            get
            {
                return this._valueType;
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }
        }


        /// <summary>
        /// Data is the only mutable part; type and name are fixed at construction.
        /// </summary>
        public string Data
        {
            get
            {
                return this._data;
            }
            set
            {
                this._data = value;
            }
        }
        #endregion

        #region Ctors
        public OsdRegvalueElement(OsdRegistryValueType valueType, string valueName, string valueData)
        {
            this._valueType = valueType;
            this._name = valueName;
            this._data = valueData;
        }
        #endregion

        #region Methods
        #region Xml Serialization Helpers
        internal XmlElement GetXmlElement(XmlDocument osdDocument)
        {
            XmlElement xmlEl = osdDocument.CreateElement("REGVALUE");

            XmlAttribute type = osdDocument.CreateAttribute("REGTYPE");
            {
                // REGTYPE carries the enum member name, which FromXmlNode parses back with the
                // case-sensitive Enum.Parse.
                type.InnerText = this._valueType.ToString();
            }

            XmlAttribute name = osdDocument.CreateAttribute("NAME");
            {
                name.InnerText = this._name;
                xmlEl.Attributes.Append(name);
                xmlEl.Attributes.Append(type);
            }

            // Null or empty data writes no text, and FromXmlNode then reads back an empty string,
            // so a null Data does not survive a round trip.
            if (String.IsNullOrEmpty(_data) == false)
            {
                xmlEl.InnerText = this._data;
            }

            this.AddUnrecognizedElementsBack(xmlEl);
           
            return xmlEl;
        }

        internal static OsdRegvalueElement FromXmlNode(XmlNode xn)
        {
            if (xn == null) return null;

            // REGTYPE and NAME must both be present: a missing one makes the indexer return null
            // and the InnerText access throw, and an unknown REGTYPE name makes Enum.Parse throw.
            OsdRegistryValueType type = (OsdRegistryValueType)Enum.Parse(typeof(OsdRegistryValueType), xn.Attributes["REGTYPE"].InnerText);
            XmlAttribute name = xn.Attributes["NAME"];
            string nameStr = name.InnerText;
            // InnerText joins the text of all descendants of the node.
            string valueStr = xn.InnerText;
            

            OsdRegvalueElement element = new OsdRegvalueElement(type, nameStr, valueStr);

            element.BeginElementParsing(xn);
            element.ProcessedAttribute(name);
            
            element.EndElementParsing();
            return element;
        }
        #endregion
        #endregion
    }
}
