using System;
using VALVINEX.Common.RegistryParser.DataModel.RegistryKeyValue;

namespace VALVINEX.Common.RegistryParser.DataModel.RegistryKeyBase
{
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryEntity;
    using VALVINEX.Common.RegistryFileParser.Abstraction.Repository;
    using System.Collections.Generic;

    /// <summary>
    /// A registry key with its own values. Equality and hashing use Id, Name, parent, removal flag
    /// and item type, not the values it holds.
    /// </summary>
    [DataContract]
    [KnownType(typeof(CommonRegistryKeyValue))]
    public class CommonRegistryKey : IRegistryEntityKey, IValueRepository<IRegistryEntityKeyValue>
    {
        /// <summary>
        /// The _registry values.
        /// </summary>
        [DataMember]
        private readonly List<IRegistryEntityKeyValue> registryValues;

        /// <summary>
        /// Splits the path on the platform directory separator, so on Windows "A\B\C" gives Name
        /// "C" and parent "A\B". A leading "-" on the first segment marks the key for removal and
        /// is stripped, so "-A\B" gives parent "A", name "B" and IsRemove true.
        /// </summary>
        public CommonRegistryKey(string name)
        {
            var splitkeys = name.Split(Path.DirectorySeparatorChar);
            // Split always returns at least one element, so this branch is always taken. A name
            // without separators gets an empty parent.
            if (splitkeys.Any())
            {
                Name = splitkeys.Last();
                var tempParent = splitkeys.First();
                if (tempParent.StartsWith("-"))
                {
                    IsRemove = true;
                    // Replace strips every "-" in the first segment, not only the leading one.
                    tempParent = tempParent.Replace("-", string.Empty);
                    splitkeys[0] = tempParent;
                }

                // The parent is rejoined with "\\" whatever separator was used for splitting.
                ParentRegistryKey = string.Join("\\", splitkeys.Take(splitkeys.Count() - 1));
            }
            else
            {
                Name = string.Empty;
                ParentRegistryKey = string.Empty;
            }

            Id = Name.ToLower();
            this.registryValues = new List<IRegistryEntityKeyValue>();
            this.RegistryItemType = NodeType.RegKey;
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public CommonRegistryKey()
        {
            this.registryValues = new List<IRegistryEntityKeyValue>();
        }

        /// <summary>
        /// Gets full path to the registry key.
        /// </summary>
        public string FullPath
        {
            // Cached on first read. Later changes to Name do not change FullPath once it has been
            // read.
            get { return fullPath ?? (fullPath = string.IsNullOrWhiteSpace(this.ParentRegistryKey) ? this.Name : this.ParentRegistryKey + "\\" + this.Name); }
        }

        /// <summary>
        /// Sets and retrieves the key Id.
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Gets and sets a mark this key to remowe
        /// </summary>
        [DataMember]
        public bool IsRemove { get; set; }

        /// <summary>
        /// "-" for a key marked for removal, "+" otherwise, matching the removal marker of export
        /// files.
        /// </summary>
        public string KeyValue
        {
            get { return this.IsRemove ? "-" : "+"; }
        }

        /// <summary>
        /// Sets or retrieves the key Name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets the path of the parent registry key.
        /// </summary>
        [DataMember]
        public string ParentRegistryKey { get; private set; }

        /// <summary>
        /// Sets or retrieves the value for the EntityType.
        /// </summary>
        [DataMember]
        public NodeType RegistryItemType { get; private set; }

        private string fullPath;

        /// <summary>
        /// Adds range of registry key values.
        /// </summary>
        /// <param name="collection">
        /// The collection.
        /// </param>
        public void AddRange(IEnumerable<IRegistryEntityKeyValue> collection)
        {
            this.registryValues.AddRange(collection);
        }

        public void AddValue(IRegistryEntityKeyValue value)
        {
            this.registryValues.Add(value);
        }

        /// <summary>
        /// Show is this key another or not
        /// </summary>
        /// <param name="obj">another key object</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            var another = obj as CommonRegistryKey;
            if (another == null)
            {
                return false;
            }

            return this.Id.Equals(another.Id) && this.Name.Equals(another.Name) && this.ParentRegistryKey.Equals(another.ParentRegistryKey)
                && this.IsRemove.Equals(another.IsRemove) && this.RegistryItemType.Equals(another.RegistryItemType);
        }

        /// <summary>
        /// The get hash code.
        /// </summary>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // The sum of the component hashes. It agrees with Equals because the same fields are
            // used in both.
            return this.Id.GetHashCode() + this.Name.GetHashCode() + this.ParentRegistryKey.GetHashCode() + this.IsRemove.GetHashCode()
                   + this.RegistryItemType.GetHashCode();
        }

        /// <summary>
        /// Returns all consist registry values
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IRegistryEntityKeyValue> GetValues()
        {
            return this.registryValues;
        }
    }
}
