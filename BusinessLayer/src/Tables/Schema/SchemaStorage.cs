/*
 * Root of the schemas XML document, holding each schema element as a SchemaInfo.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BusinessLayer.Tables.Schema
{
    [XmlRoot("schemas")]
    public class SchemaStorage
    {
        [XmlElement("schema")]
        public List<SchemaInfo> Schemas { get; set; }
    }
}
