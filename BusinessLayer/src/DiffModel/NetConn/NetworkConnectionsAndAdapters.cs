/*
 * Holds the captured network adapters and network connections as two XML-serialized lists. Each
 * entry gets its id, name, capture state and inclusion flag from BasicItem, and this file adds
 * only the attributes specific to adapters and connections.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.NetConn
{
    /// <summary>
    /// Captured network adapters and network connections.
    /// </summary>
    [XmlRoot("networkConnectionsAndAdapters")]
    public class NetworkConnectionsAndAdapters
    {
        /// <summary>
        /// Both lists are created here, so a document with no netAdapter or netConnection elements
        /// still gives empty lists rather than null.
        /// </summary>
        public NetworkConnectionsAndAdapters()
        {
            Adapters = new List<NetworkAdapter>();
            Connections = new List<NetworkConnection>();
        }

        /// <summary>
        /// There is no wrapper element: each adapter is a direct netAdapter child of the root
        /// element.
        /// </summary>
        [XmlElement("netAdapter")]
        public List<NetworkAdapter> Adapters { get; set; }

        [XmlElement("netConnection")]
        public List<NetworkConnection> Connections { get; set; }
    }

    public class NetworkAdapter : BasicItem
    {
        [XmlAttribute("nameFull")]
        public string FullName { get; set; }

        [XmlAttribute("description")]
        public string Description { get; set; }

        /// <summary>
        /// The GUID is kept as the text that was read and is never parsed into a Guid.
        /// </summary>
        [XmlAttribute("GUID")]
        public string GuidString { get; set; }

        [XmlAttribute("mac")]
        public string Mac { get; set; }

        [XmlAttribute("productName")]
        public string ProductName { get; set; }

        [XmlAttribute("serviceName")]
        public string ServiceName { get; set; }
    }

    public class NetworkConnection : BasicItem
    {
        [XmlAttribute("remotePath")]
        public string RemotePath { get; set; }

        [XmlAttribute("resourceType")]
        public string ResourceType { get; set; }

        [XmlAttribute("persistent")]
        public bool Persistent { get; set; }
    }
}
