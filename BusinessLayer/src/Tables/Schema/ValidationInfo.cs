/*
 * XML-serializable validation details for a column, read from the attributes of a validation
 * element: nullability, value range, referenced key table and column, category, allowed set and
 * description. All are kept as raw strings, and absent attributes stay null.
 */
using System;
using System.Xml.Serialization;

namespace BusinessLayer.Tables.Schema
{
    [Serializable]
    [XmlRoot("validation")]
    public class ValidationInfo
    {
        [XmlAttribute("nullable")]
        public string Nullable { get; set; }

        [XmlAttribute("minvalue")]
        public string MinValue { get; set; }

        [XmlAttribute("maxvalue")]
        public string MaxValue { get; set; }

        [XmlAttribute("keytable")]
        public string KeyTable { get; set; }

        [XmlAttribute("keycolumn")]
        public string KeyColumn { get; set; }

        [XmlAttribute("category")]
        public string Category { get; set; }

        [XmlAttribute("set")]
        public string Set { get; set; }

        [XmlAttribute("description")]
        public string Description { get; set; }
    }
}
