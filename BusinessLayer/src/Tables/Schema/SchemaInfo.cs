/*
 * XML-serializable schema entry holding a minimum schema number and the table definitions read
 * from repeated table elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BusinessLayer.Tables.Schema
{
    [Serializable]
    [XmlRoot("schema")]
    public class SchemaInfo
    {
        [XmlAttribute("minschema")]
        public int MinSchema { get; set; }

        [XmlElement("table")]
        public List<TableInfo> Tables { get; set; }
    }
}
