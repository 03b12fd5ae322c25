/*
 * Two members, Name (0) and Value (1), each serialized as its own name.
 */
using System.Xml.Serialization;

namespace BusinessLayer.Utils.MsiTemplate {
    public enum VendorRegexType {
        [XmlEnum("Name")]
        Name = 0,
        [XmlEnum("Value")]
        Value = 1
    }
}
