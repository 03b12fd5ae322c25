using System.Xml.Serialization;

using VALVINEX.Common.RegistryFileParser.RegestryNodes;

namespace VALVINEX.Common.RegistryFileParser
{
    using System;
    using System.Xml.Serialization;

    using RegestryNodes;

    /// <summary>
    /// The registry entry.
    /// </summary>
    [Serializable]
    public class RegistryEntry
    {
        /// <summary>
        /// Sets and gets the registry key.
        /// </summary>
        [XmlElement("Key")]
        public string Key { get; set; }

        /// <summary>
        /// Sets and gets the value name.
        /// </summary>
        [XmlElement("ValueName")]
        public string ValueName { get; set; }

        /// <summary>
        /// Sets and gets the value.
        /// </summary>
        [XmlElement("Value")]
        public string Value { get; set; }

        /// <summary>
        /// Sets and gets the value type.
        /// </summary>
        [XmlElement("RegistryValueType")]
        public RegestryNodes.RegistryDataType RegistryValueType { get; set; }

        /// <summary>
        /// Sets or gets a mark that this node remove from a registry
        /// </summary>
        [XmlElement("IsRemove")]
        public bool IsRemove { get; set; }

        /// <summary>
        /// Sets and gets the registry type.
        /// </summary>
        [XmlIgnore]
        public NodeType RegistryType { get; set; }

        /// <summary>
        /// The registry entry.
        /// </summary>
        public RegistryEntry()
        {
        }

        /// <summary>
        /// Initailize new instance with the key.
        /// </summary>
        /// <param name="key">The key or the branch.</param>
        /// <param name="isRemove">Show is hkey branch remove</param>
        /// <param name="registryType">A type registry item</param>
        /// <param name="valueName">The value name.</param>
        /// <param name="value">The value.</param>
        /// <param name="dataType">Type of the branch.</param>
        public RegistryEntry(string key, bool isRemove, NodeType registryType, string valueName = null, string value = null,
            RegistryDataType dataType = RegistryDataType.REG_NONE)
        {
            this.Key = key;
            this.IsRemove = isRemove;
            this.RegistryType = registryType;

            // Without a value name the entry stands for a key. Its name becomes the removal
            // marker, "-" to delete or "+" to keep.
            if (string.IsNullOrEmpty(valueName))
            {
                this.ValueName = isRemove ? "-" : "+";
            }
            else
            {
                this.ValueName = valueName;
            }

            this.RegistryValueType = dataType;
            // Null becomes an empty string, so Value is never null after this constructor.
            this.Value = string.IsNullOrEmpty(value) ? string.Empty : value;
        }
    }
}
