using System;
using System.Xml;
using LorveVo.LibV.Metadata.Exceptions;

namespace LorveVo.LibV.Metadata.Sprj
{
    /// <summary>
    /// Represents a Default element in a SPRJ file. These are tipically used in geostatistics
    /// Krigging algorithms to set model, search and other default values.
    /// </summary>
    public class SprjDefaultElement
    {
        private string _nameField;
        private string _valueField;

        /// <summary>
        ///  Gets or sets the name of the default.
        /// </summary>
        public string Name
        { 
            get
            {
                return (_nameField);
            }
            set
            {
                _nameField = value;
            }
        }

        /// <summary>
        /// Gets or sets the value of the default.
        /// </summary>
        public string Value
        {
            get
            {
                return (_valueField);
            }
            set
            {
                _valueField = value;
            }
        }

        /// <summary>
        /// Initialize a new instance of this class using the provided values for the Name and Value.
        /// </summary>
        /// <param name="name">The name for the default element.</param>
        /// <param name="value">The value for the default element.</param>
        public SprjDefaultElement(string name, string value)
        {
            // Name must be non-empty; Value may be null or empty.
            if (String.IsNullOrEmpty(name))
            {
                throw new SprjFileException("Name for the default is required.");
            }
            Name = name;
            Value = value;
        }

        public override string ToString()
        { 
            // A null Value concatenates as empty, giving "name = ".
            return Name + " = " + Value;
        }

        #region Methods used for parsing and unparsing in the context of a SPRJ file.

        internal XmlElement CreateXmlElement(XmlDocument doc)
        {
            // The element is created in doc but not appended; the caller must attach it to the
            // tree.
            XmlElement xmlDefault = doc.CreateElement("DEFAULT");
            try
            {
                XmlAttribute xmlName = doc.CreateAttribute("Name");
                xmlName.InnerText = Name;
                xmlDefault.Attributes.Append(xmlName);

                XmlAttribute xmlValue = doc.CreateAttribute("Value");
                xmlValue.InnerText = Value;
                xmlDefault.Attributes.Append(xmlValue);
            }
            catch (Exception exc)
            {
                // Any failure while building the attributes is reported as a file error, keeping
                // the inner exception.
                throw new SprjFileException("Cannot create XML from default item.", exc);
            }
            return (xmlDefault);
        }

        internal static SprjDefaultElement CreateFromXml(XmlNode xmlDefault)
        {
            // A null node yields null rather than an exception, so callers must check the result.
            if (xmlDefault == null) return null;
            SprjDefaultElement defElement = null;
            try
            {
                // A missing Name or Value attribute makes the indexer return null, so InnerText
                // throws; the catch below turns that into a SprjFileException.
                string name = xmlDefault.Attributes["Name"].InnerText;
                string value = xmlDefault.Attributes["Value"].InnerText;
                // The constructor rejects an empty Name, so a DEFAULT element with Name="" also
                // fails here and is rewrapped by the catch.
                defElement = new SprjDefaultElement(name, value);
            }
            catch (Exception exc)
            {
                throw new SprjFileException("Could not parse SPRJ DEFAULT element.", exc);
            }
            return (defElement);
        }

        #endregion
    }
}
