/*
 * UnknownSerializable lets XmlSerializer carry an element's inner XML as an opaque string, reading
 * it verbatim and writing it back unchanged.
 */
namespace BusinessLayer.DiffModel
{
    using System.Linq.Expressions;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;


    public class UnknownSerializable : System.Xml.Serialization.IXmlSerializable
    {
        public string XmlContent { get; set; }

        #region IXmlSerializable Members
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return (null);
        }

        /// <summary>
        /// ReadInnerXml consumes the whole element, end tag included, and keeps only the markup
        /// between its tags.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlContent = reader.ReadInnerXml();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // WriteRaw emits the string without escaping, so XmlContent has to be well-formed
            // markup.
            writer.WriteRaw(XmlContent);
        }
        #endregion
    }

    class FyleTypeAssociation
    {
        public FyleTypeAssociation() { }
    }
}
