/*
 * Describes a mapped network drive as a drive XML element with a location attribute.
 */
using System.Xml.Serialization;
using BusinessLayer.Utils;

namespace BusinessLayer.DiffModel
{
    [XmlRoot("drive")]
    public class NetworkDrive : BasicItem
    {
        [XmlAttribute("location")]
        public string Location { get; set; }
    }
}
