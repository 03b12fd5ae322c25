/*
 * Represents a REGKEY element of an OSD document: a registry hive, a key path, an optional
 * no-redirection flag and an ordered list of REGVALUE children. FromXmlNode reads the attributes
 * and builds the element through the constructor, then parses each REGVALUE child with
 * OsdRegvalueElement.FromXmlNode. GetXmlElement writes the same structure back and hands each
 * value to OsdRegvalueElement.GetXmlElement. Parsing calls BeginElementParsing first, reports each
 * handled attribute and child, and ends with EndElementParsing; writing ends with
 * AddUnrecognizedElementsBack.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace LorveVo.LibV.Metadata.Osd
{
    /// <remarks>Based on the OSD Schema 1.0</remarks>
    public class OsdRegkeyElement : OsdElementBase
    {
        #region Fields
        protected IList<OsdRegvalueElement> _registryValueBlocks;

        protected string _hive;

        protected string _key;

        bool? _noRedirection;
        #endregion

        #region Properties
        /// <summary>
        /// Returns the live list itself, so callers add or remove REGVALUE entries by changing this
        /// list, and GetXmlElement writes them in list order.
        /// </summary>
        public IList<OsdRegvalueElement> RegistryValues
        {
            get
            {
                return this._registryValueBlocks;
            }
        }

        public string Hive
        {
            get
            {
                return this._hive;
            }
        }

        public string Key
        {
            get
            {
                return this._key;
            }
        }

        public bool? NoRedirection
        {
            get
            {
                return this._noRedirection;
            }
            set
            {
                this._noRedirection = value;
            }
        }
        #endregion

        #region Ctors
        /// <summary>
        /// The value list always starts empty; FromXmlNode fills it after construction.
        /// </summary>
        public OsdRegkeyElement(string registryHive, string registryKey, bool? noRedir)
        {
            this._hive = registryHive;
            this._key = registryKey;
            this.NoRedirection = noRedir;
            this._registryValueBlocks = new List<OsdRegvalueElement>();
        }
        #endregion

        #region Methods
        #region Xml Serialization Helpers
        internal XmlElement GetXmlElement(XmlDocument osdDocument)
        {
            XmlElement xmlEl = osdDocument.CreateElement("REGKEY");

            // An absent hive or key is left out of the output instead of being written as an empty
            // attribute.
            if (_hive != null)
            {
                XmlAttribute hive = osdDocument.CreateAttribute("HIVE");

                hive.InnerText = _hive;
                xmlEl.Attributes.Append(hive);
            }

            if (_key != null)
            {
                XmlAttribute key = osdDocument.CreateAttribute("KEY");

                key.InnerText = _key;
                xmlEl.Attributes.Append(key);
            }

            if (_noRedirection.HasValue)
            {
                XmlAttribute noRedir = osdDocument.CreateAttribute("NOREDIR");

                // Written as TRUE or FALSE; bool.TryParse in FromXmlNode ignores case, so this
                // reads back to the same value.
                noRedir.InnerText = this._noRedirection.Value.ToString().ToUpper();
                xmlEl.Attributes.Append(noRedir);
            }

            if (_registryValueBlocks != null)
            {
                foreach (OsdRegvalueElement val in _registryValueBlocks)
                {
                    xmlEl.AppendChild(val.GetXmlElement(osdDocument));
                }
            }

            this.AddUnrecognizedElementsBack(xmlEl);

            return xmlEl;
        }

        internal static OsdRegkeyElement FromXmlNode(XmlNode xn)
        {
            if (xn == null) return null;

            XmlAttribute hive = xn.Attributes["HIVE"];
            XmlAttribute key = xn.Attributes["KEY"];
            XmlAttribute noRedir = xn.Attributes["NOREDIR"];

            string hiveStr = hive == null ? null : hive.InnerText;
            string keyStr = key == null ? null : key.InnerText;
            bool? noRedirectionStr = null;
            
            // A NOREDIR attribute that is not boolean text, such as "1", leaves the flag null, so
            // GetXmlElement will then omit it.
            if (noRedir != null)
            {
                bool redir = false;
                if (bool.TryParse(noRedir.InnerText, out redir))
                    noRedirectionStr = redir;
            }

            OsdRegkeyElement element = new OsdRegkeyElement(hiveStr, keyStr, noRedirectionStr);

            element.BeginElementParsing(xn);

            element.ProcessedAttribute(hive);
            element.ProcessedAttribute(key);
            element.ProcessedAttribute(noRedir);

            // Selects only direct children named REGVALUE, in document order.
            XmlNodeList regValues = xn.SelectNodes("REGVALUE");
            if (regValues != null)
            {
                foreach (XmlNode regVal in regValues)
                {
                    element._registryValueBlocks.Add(OsdRegvalueElement.FromXmlNode(regVal));
                    element.ProcessedElement(regVal);
                }
            }
            element.EndElementParsing();
            return element;
        }

        #endregion
        #endregion
    }
}
