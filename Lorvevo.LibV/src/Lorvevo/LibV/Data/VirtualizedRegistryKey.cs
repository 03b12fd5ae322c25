using System;
using System.Collections.Generic;

namespace Lorvevo.LibV.Data
{
    /// <summary>
    /// Represents a VFS virtual registry key capable of storing registry entries within the VFS
    /// virtual registry
    /// </summary>
    public class VirtualizedRegistryKey : VirtualizedRegistryEntry
    {
        #region Private variables

        /// <summary>
        /// Defines the default value for the registry key. This can be null if no default value is set
        /// </summary>
        private VirtualizedRegistryValue _default;

        /// <summary>
        /// Defines the last write time for the registry key
        /// </summary>
        private DateTime _lastWriteTime;

        /// <summary>
        /// Defines the class name for the registry key
        /// </summary>
        private string _className;

        /// <summary>
        /// Holds a collection of virtualized registry sub keys
        /// </summary>
        private readonly IDictionary<string, VirtualizedRegistryKey> _keys = new SortedDictionary<string, VirtualizedRegistryKey>();

        /// <summary>
        /// Holds a collection of virtualized registry key values
        /// </summary>
        private readonly IDictionary<string, VirtualizedRegistryValue> _values = new SortedDictionary<string, VirtualizedRegistryValue>();

        #endregion

        #region Properties

        /// <summary>
        /// Gets the virtualized registry key default value
        /// </summary>
        /// <remarks>
        /// A default value of type REG_NONE is reported as no default value
        /// </remarks>
        public VirtualizedRegistryValue Default
        {
            get
            {

                //
                // no value set means no default value in the key, other than a set value of "no type"
                //

                if (_default == null)
                    return null;
                // A REG_NONE default exists only to carry the delete and override local flags, so
                // it is reported as absent; use GetDefaultValueRaw to reach the flags.
                if (_default.ValueType == VirtualizedRegistryValueKind.REG_NONE)
                    return null;

                //
                // other wise return the default
                //

                return _default;
            }
            // Assigning replaces the whole holder, including its attributes, so deleted and
            // override local flags held by the old default are lost unless the new value carries
            // them.
            internal set
            {

                //
                // sets the default to the specified value
                //

                _default = value;
            }
        }

        /// <summary>
        /// Gets the raw default value, including one of type REG_NONE that only carries flags
        /// </summary>
        internal VirtualizedRegistryValue GetDefaultValueRaw()
        {
            // The raw holder may be REG_NONE with only flags set, unlike the Default property.
            return _default;
        }

        /// <summary>
        /// Gets the virtualized registry key canonical path
        /// </summary>
        public ParseableString Path
        {
            get
            {

                //
                // if the registry key has no parent key then it must be a root key
                // and so will have a path equal to its name (though the prefix const
                // is omitted)
                //

                if (Parent == null)
                {

                    //
                    // empty if not set otherwise set
                    //

                    return Name.Encoded == null ? new ReadOnlyParseableString(string.Empty, true, Package, ParseContext.VirtualRegistry)
                        : new ReadOnlyParseableString(Name);

                }

                //
                // if the parent key is not null then get its canonical path and prepend this + a backslash
                // to compose this registry keys resulting canonical path
                //

                var parentPath = Parent.Path.Encoded ?? string.Empty;
                // Parent paths are built recursively and joined with a backslash, e.g. parent
                // "a\b" and name "c" give "a\b\c". A root whose path is empty yields a leading
                // backslash.
                return new ReadOnlyParseableString(string.Join("\\", parentPath, Name.Encoded), true,
                    Package, ParseContext.VirtualRegistry);
            }
        }

        /// <summary>
        /// Gets/sets the virtualized registry key last write time
        /// </summary>
        public DateTime LastWriteTime
        {
            get
            {
                return _lastWriteTime;
            }
            set { _lastWriteTime = value; }
        }

        /// <summary>
        /// Gets/sets the registry keys class name
        /// </summary>
        public string ClassName
        {
            get
            {
                return _className;
            }
            set
            {
                _className = value;
            }
        }

        /// <summary>
        /// Gets/sets whether or not this virtualized registry key is currently deleted
        /// </summary>
        public override bool IsDeleted
        {
            get
            {
                //
                // no flags means its not deleted
                //

                if (_default == null)
                    return false;

                //
                // only true if the value has the delete attribute set
                //

                return (_default.Attributes & 1) == 1;
            }
            set
            {

                //
                // cannot modify while the package is saving
                //

                if (Package != null && Package.IsSaving)
                    throw new InvalidOperationException("Package is currently saving, cannot change registry key properties.");

                // Setting deleted wipes all subkeys, values and default data; the whole key is
                // marked as removed, not just emptied.
                if (value)
                {

                    //
                    // just clear any data (and any default values) set
                    //
                    _default = null;
                    // _default was just nulled, so Alloc always builds a fresh REG_NONE holder
                    // here; any earlier default data and the override local bit (4) are discarded,
                    // leaving attributes with only the delete bit once it is set below.
                    Alloc();

                    //
                    // and set delete flag
                    //

                    _default.Attributes |= 1;

                    //
                    // clear any keys and values
                    //

                    _keys.Clear();
                    _values.Clear();
                }
                else
                {
                    //
                    // ignore if there is no default value to hold the flag
                    //

                    if (_default == null)
                        return;

                    //
                    // clear the flag
                    //

                    _default.Attributes |= 1;
                    // OR-ing the bit in before XOR-ing it clears bit 1 whatever its prior state; a
                    // lone XOR would set it again if it was already clear. Other attribute bits,
                    // such as 4 for override local, are left as they were.
                    _default.Attributes ^= 1;
                }
            }
        }

        /// <summary>
        /// Gets/sets whether or not this virtualized registry key has the overide local file system virtualization flag set
        /// </summary>
        public bool OverrideLocal
        {
            get
            {
                //
                // no flags means this is not set
                //

                if (_default == null)
                    return false;

                //
                // only true if the value has the override local attribute set
                //

                return (_default.Attributes & 4) == 4;
            }
            set
            {

                //
                // cannot modify while the package is saving
                //

                if (Package != null && Package.IsSaving)
                    throw new InvalidOperationException("Package is currently saving, cannot change registry key properties.");

                if (value)
                {

                    //
                    // make sure a default value exists to hold the flag
                    //

                    Alloc();

                    //
                    // and set the flag
                    //

                    _default.Attributes |= 4;
                }
                else
                {
                    //
                    // ignore if there is no default value to hold the flag
                    //

                    if (_default == null)
                        return;

                    //
                    // clear the flag
                    //

                    _default.Attributes |= 4;
                    // Same set-then-toggle pattern as for the delete flag: bit 4 always ends up
                    // clear and bit 1 is untouched, so clearing override local never undeletes the
                    // key.
                    _default.Attributes ^= 4;
                }
            }
        }

        /// <summary>
        /// Gets a collection containing the virtualized registry keys sub keys
        /// </summary>
        public RegistryEntriesCollection<VirtualizedRegistryKey> Keys
        {
            get
            {
                // A new wrapper is created over the live dictionary values on each call.
                return new RegistryEntriesCollection<VirtualizedRegistryKey>(_keys.Values);
            }
        }

        /// <summary>
        /// Gets the number of sub keys
        /// </summary>
        internal int GetKeyCount()
        {
            return _keys.Count;
        }

        /// <summary>
        /// Gets a collection containing the virtualized registry keys values
        /// </summary>
        public RegistryEntriesCollection<VirtualizedRegistryValue> Values
        {
            get
            {
                return new RegistryEntriesCollection<VirtualizedRegistryValue>(_values.Values);
            }
        }

        /// <summary>
        /// Gets the number of named values
        /// </summary>
        internal int GetValueCount()
        {
            return _values.Count;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new virtualized registry key.
        /// </summary>
        /// <param name="name">Parseable name of the virtualized registry key</param>
        /// <param name="parentPackage">Package this registry key belongs to</param>
        public VirtualizedRegistryKey(string name, AppVPackage parentPackage)
            : base(name, parentPackage)
        {

            // The base constructor runs first and also receives name, so these checks only run
            // after it has.
            if (name == null)
                throw new ArgumentNullException("name");
            if (parentPackage == null)
                throw new ArgumentNullException("parentPackage");

            //
            // may be a full path to the key, in which case we split the name to produce the structure
            //

            var pathDelim = name.IndexOf("\\");
            // A name containing backslashes becomes a chain of keys, e.g. "a\b\c" makes this key
            // "a" with child "b" holding "c". Empty segments from doubled or trailing backslashes
            // are dropped by the split.
            if (pathDelim >= 0)
            {

                //
                // split
                //

                var sections = name.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                //
                // get the root name
                //

                Name = new ReadOnlyParseableString(sections[0], false, parentPackage, ParseContext.VirtualRegistry);

                if (sections.Length > 1)
                {
                    // Children are added through Add, which stamps each with this key's package
                    // and parent.
                    var current = this;

                    for (var i = 1; i < sections.Length; i++)
                    {

                        //
                        // create a new key for each step in the chain
                        //

                        VirtualizedRegistryKey newKey = null;

                        // Reusing an existing child would make the Add below throw on the
                        // duplicate key; in a freshly built chain the child never exists yet, so a
                        // new key is always created.
                        if (!current.ContainsKey(sections[i]))
                        {
                            newKey = new VirtualizedRegistryKey(sections[i], parentPackage);
                        }
                        else
                        {
                            newKey = current.GetKey(sections[i]);
                        }

                        //
                        // add this new key onto the current key
                        //

                        current.Add(newKey);

                        //
                        // update current to represent this new key - the next iterations key will be added
                        // on to this key
                        //

                        current = newKey;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new, empty virtualized registry key
        /// </summary>
        /// <param name="parentPackage">Package this registry key belongs to</param>
        internal VirtualizedRegistryKey(AppVPackage parentPackage)
            : base(parentPackage)
        {
            // The name starts unset (Encoded null), ready for the hive reader's SetEncodedData.
            Name = new ReadOnlyParseableString(null, true, GetParser(false), ParseContext.VirtualRegistry);
        }

        #endregion

        #region Methods

        private void Alloc()
        {
            if (_default == null)
            {
                // The holder is a nameless REG_NONE value whose only job is to carry attribute
                // flags; the Default getter hides REG_NONE values, so callers still see no default
                // value.
                _default = new VirtualizedRegistryValue(null, VirtualizedRegistryValueKind.REG_NONE, Package);
                // A REG_NONE holder always gets 4 bytes of data; RemoveDefaultValue resets to the
                // same 4-byte buffer when flags must be kept.
                _default.Data = new byte[4];
            }
        }

        /// <summary>
        /// Adds a default value to the virtualized registry value - this performs no checking on the sanity of the 
        /// value being added
        /// </summary>
        /// <param name="valueKind">Kind for the new default value</param>
        /// <param name="data">Data for the new default value</param>
        public void AddDefaultValue(VirtualizedRegistryValueKind valueKind, object data)
        {

            //
            // cannot modify while the package is saving
            //

            if (Package != null && Package.IsSaving)
                throw new InvalidOperationException("Package is currently saving, cannot change registry key contents.");

            //
            // this will override any default -  so if the default is currently set - throw an exception
            //

            if (_default != null && _default.ValueType != VirtualizedRegistryValueKind.REG_NONE)
                throw new InvalidOperationException("Key already has a default value");

            //
            // create the default value if not previously set, otherwise update the existing one
            //

            if (_default == null)
            {
                // No holder existed, so the new default starts with whatever attributes the value
                // constructor gives it.
                _default = new VirtualizedRegistryValue(null, valueKind, Package);

                _default.Data = data;
            }
            else
            {
                // Only a flag-carrying REG_NONE holder reaches here, so updating it in place keeps
                // its attributes; creating a new value would lose them.
                _default.ValueType = valueKind;
                _default.Data = data;
            }
        }

        /// <summary>
        /// Deletes the virtualized registry keys default value if it currently has one
        /// </summary>
        public void RemoveDefaultValue()
        {

            //
            // cannot modify while the package is saving
            //

            if (Package != null && Package.IsSaving)
                throw new InvalidOperationException("Package is currently saving, cannot change registry key contents.");

            //
            // just return if default value was not present
            //

            if (_default == null)
                return;

            //
            // drop it entirely if it holds no flags, otherwise reset it to no type
            //

            if (_default.Attributes == 0)
            {
                _default = null;
            }
            else
            {
                // Flags are still set, so the value is kept as a REG_NONE holder rather than
                // dropped; dropping it would silently clear deleted and override local.
                _default.ValueType = VirtualizedRegistryValueKind.REG_NONE;
                _default.Data = new byte[4];
            }
        }

        /// <summary>
        /// Checks to see if a registry key with the specified name exists in the virtualized registry
        /// </summary>
        /// <param name="keyName">Name of the registry key</param>
        /// <returns>
        /// TRUE if a subkey with the specified name exists, FALSE otherwise
        /// </returns>
        /// <exception cref="ArgumentException">Thrown if no key name is specified</exception>
        public bool ContainsKey(IParseableString keyName)
        {

            //
            // validate
            //

            if (keyName == null)
                throw new ArgumentException("No key name specified");

            //
            // determine the encoded name
            //

            var encodedName = (keyName.Encoded ?? string.Empty).ToLowerInvariant();

            // The name is already lower-cased and passed as encoded, so the string overload does
            // not encode it again. An empty encoded name makes that overload throw
            // ArgumentException.
            return ContainsKey(encodedName);
        }

        /// <summary>
        /// Checks to see if a registry key with the specified name exists in the virtualized registry
        /// </summary>
        /// <param name="keyName">Name of the registry key</param>
        /// <param name="encodedName">TRUE if the passed key name is encoded</param>
        /// <returns>
        /// TRUE if a subkey with the specified name exists, FALSE otherwise
        /// </returns>
        /// <exception cref="ArgumentException">Thrown if no key name is specified</exception>
        public bool ContainsKey(string keyName, bool encodedName = true)
        {

            //
            // validate input
            //

            if (string.IsNullOrEmpty(keyName))
                throw new ArgumentException("No key name specified");

            //
            // determine the encoded name
            //

            var encodedKeyName = (encodedName ? keyName : Package.Parser.EncodeString(keyName)).ToLowerInvariant();

            // Every key is stored under a lower-cased name in an ordinal SortedDictionary, so
            // lower-casing the lookup gives case-insensitive matching.
            return _keys.ContainsKey(encodedKeyName);
        }

        /// <summary>
        /// Checks to see if a registry key value exists
        /// </summary>
        /// <param name="valueName">Name of the registry value</param>
        /// <returns>
        /// TRUE if a value with the specified name exists, FALSE otherwise
        /// </returns>
        /// <exception cref="ArgumentException">Thrown if name is not specified</exception>
        public bool ContainsValue(IParseableString valueName)
        {
            //
            // validate
            //

            if (valueName == null)
                throw new ArgumentException("No value name specified");

            //
            // determine the encoded name
            //

            var encodedName = (valueName.Encoded ?? string.Empty).ToLowerInvariant();

            return ContainsValue(encodedName);
        }

        /// <summary>
        /// Checks to see if a registry key value exists
        /// </summary>
        /// <param name="valueName">Name of the registry value</param>
        /// <param name="encodedName">TRUE if the passed value is already encoded</param>
        /// <returns>
        /// TRUE if a value with the specified name exists, FALSE otherwise
        /// </returns>
        /// <exception cref="ArgumentException">Thrown if name is not specified</exception>
        public bool ContainsValue(string valueName, bool encodedName = true)
        {

            //
            // validate input
            //

            if (string.IsNullOrEmpty(valueName))
                throw new ArgumentException("No value name specified");

            //
            // determine the encoded name
            //

            var encodedValueName = (encodedName ? valueName : Package.Parser.EncodeString(valueName)).ToLowerInvariant();

            return _values.ContainsKey(encodedValueName);
        }

        /// <summary>
        /// Gets the registry key subkey with the specified name
        /// </summary>
        /// <param name="keyName">Parseable name of the key to get</param>
        /// <returns>Returns the requested subkey, or null if no subkey was found with the specified name</returns>
        public VirtualizedRegistryKey GetKey(IParseableString keyName)
        {
            // The existence check turns a missing key into null before the indexer below is
            // reached, so no KeyNotFoundException escapes.
            if (!ContainsKey(keyName))
            {
                return null;
            }

            //
            // call the other overload to fetch the key
            //

            return GetKey(keyName.Encoded);
        }

        /// <summary>
        /// Gets the registry key subkey with the specified name
        /// </summary>
        /// <param name="keyName">Name of the key to get</param>
        /// <param name="encodedName">TRUE if the passed value is encoded</param>
        /// <returns>Returns the requested subkey, or null if no subkey was found with the specified name</returns>
        public VirtualizedRegistryKey GetKey(string keyName, bool encodedName = true)
        {
            if (!ContainsKey(keyName, encodedName))
            {
                return null;
            }

            //
            // determine the encoded name
            //

            var encodedKeyName = (encodedName ? keyName : Package.Parser.EncodeString(keyName)).ToLowerInvariant();

            // Keys are looked up by their lower-cased name, so any casing of an existing name
            // finds the key.
            return _keys[encodedKeyName];
        }

        /// <summary>
        /// Gets a subkey in this registry key with the specified (encoded) name
        /// </summary>
        public VirtualizedRegistryKey this[string encodedKeyName]
        {
            get
            {
                //
                // ensure it exists
                //

                if (!ContainsKey(encodedKeyName))
                    return null;

                //
                // get encoded name and return it
                //

                var encodedSearchKeyName = encodedKeyName.ToLowerInvariant();
                // The string indexer treats its argument as already encoded; raw names must go
                // through GetKey with encodedName set to false.
                return _keys[encodedSearchKeyName];
            }
        }

        /// <summary>
        /// Gets a subkey in this registry key with the specified (encoded) name
        /// </summary>
        public VirtualizedRegistryKey this[IParseableString keyName]
        {
            get
            {
                //
                // ensure it exists
                //

                if (!ContainsKey(keyName))
                    return null;

                //
                // get encoded name and return it
                //

                var encodedSearchKeyName = keyName.Encoded.ToLowerInvariant();
                return _keys[encodedSearchKeyName];
            }
        }

        /// <summary>
        /// Gets the registry value with the specified name
        /// </summary>
        /// <param name="valueName">Name of the value to get</param>
        /// <returns>VirtualizedRegistryKeyValue instance for the key value, or null if the value doesn't exist</returns>
        /// <remarks>
        /// The default value is not returned here - use the Default property instead
        /// </remarks>
        public VirtualizedRegistryValue GetValue(IParseableString valueName)
        {
            // Checked before fetching so a missing value gives null rather than a dictionary
            // exception.
            if (!ContainsValue(valueName))
            {
                return null;
            }

            //
            // call the other overload to fetch the value
            //

            return GetValue(valueName.Encoded);
        }

        /// <summary>
        /// Gets the registry value with the specified name
        /// </summary>
        /// <param name="valueName">Name of the value to get</param>
        /// <param name="encodedName">TRUE if the passed value is already encoded, FALSE otherwise</param>
        /// <returns>VirtualizedRegistryKeyValue instance for the key value, or null if the value doesn't exist</returns>
        /// <remarks>
        /// The default value is not returned here - use the Default property instead
        /// </remarks>
        public VirtualizedRegistryValue GetValue(string valueName, bool encodedName = true)
        {
            if (!ContainsValue(valueName, encodedName))
            {
                return null;
            }

            //
            // determine the encoded name
            //

            var encodedValueName = (encodedName ? valueName : Package.Parser.EncodeString(valueName)).ToLowerInvariant();

            // The unnamed default value is never stored here; it lives in the Default property, so
            // an empty name cannot reach this lookup.
            return _values[encodedValueName];
        }

        /// <summary>
        /// Deletes the specified sub key or value from the registry
        /// </summary>
        /// <param name="entryToRemove">VirtualizedRegistryKey or VirtualizedRegistryValue
        /// instance to remove from the virtual registry; nothing is done if null</param>
        /// <exception cref="InvalidOperationException">Thrown if the package is currently saving</exception>
        public void Remove(VirtualizedRegistryEntry entryToRemove)
        {

            //
            // cannot modify while the package is saving
            //

            if (Package != null && Package.IsSaving)
                throw new InvalidOperationException("Package is currently saving, cannot add or remove registry keys or values.");

            //
            // do nothing if a key to delete was not specified
            //

            if (entryToRemove == null)
                return;

            //
            // determine whether it is a key or a value
            //

            if (entryToRemove is VirtualizedRegistryKey)
            {

                //
                // remove the sub key
                //

                RemoveKey((VirtualizedRegistryKey)entryToRemove);
            }
            else
            {

                //
                // remove the value
                //

                RemoveValue((VirtualizedRegistryValue)entryToRemove);
            }
        }

        /// <summary>
        /// Removes the specified registry sub key from the virtualized registry
        /// </summary>
        /// <param name="keyToRemove">VirtualizedRegistryKey instance to remove from the virtual registry; nothing is done if null</param>
        public void RemoveKey(VirtualizedRegistryKey keyToRemove)
        {

            //
            // cannot modify while the package is saving
            //

            if (Package != null && Package.IsSaving)
                throw new InvalidOperationException("Package is currently saving, cannot add or remove registry keys or values.");

            //
            // do nothing if a key to delete was not specified
            //

            if (keyToRemove == null)
                return;

            //
            // make sure we can convert the name to an encoded version
            //

            var encodedName = keyToRemove.Name.Encoded.ToLowerInvariant();

            // Removing a key that is not filed here is a no-op rather than an error. Unlike
            // RemoveValue, the removed key's Parent is left as it was.
            if (!_keys.ContainsKey(encodedName))
                return;

            //
            // remove the items
            //

            _keys.Remove(encodedName);
        }

        /// <summary>
        /// Removes the specified registry sub key from the virtualized registry
        /// </summary>
        /// <param name="keyName">Name of the key to remove</param>
        public void RemoveKey(string keyName)
        {

            //
            // cannot modify while the package is saving
            //

            if (Package != null && Package.IsSaving)
                throw new InvalidOperationException("Package is currently saving, cannot add or remove registry keys or values.");

            //
            // do nothing if a key to delete was not specified
            //

            if (string.IsNullOrEmpty(keyName))
                return;

            // The string is treated as already encoded; only lower-casing is applied to match how
            // Add stores keys.
            var encodedName = keyName.ToLowerInvariant();

            if (!_keys.ContainsKey(encodedName))
                return;

            //
            // remove the items
            //

            _keys.Remove(encodedName);
        }

        /// <summary>
        /// Removes the specified registry key value from the virtualized registry
        /// </summary>
        /// <param name="valueToRemove">VirtualizedRegistryValue instance to remove from the virtual registry</param>
        public void RemoveValue(VirtualizedRegistryValue valueToRemove)
        {

            //
            // cannot modify while the package is saving
            //

            if (Package != null && Package.IsSaving)
                throw new InvalidOperationException("Package is currently saving, cannot add or remove registry keys or values.");

            //
            // ignore if no value to delete was found
            //

            if (valueToRemove == null)
                return;

            //
            // make sure we can convert the name to an encoded version
            //

            var encodedName = valueToRemove.Name.Encoded.ToLowerInvariant();

            // Values absent from this key are ignored, so the Parent of a value owned by another
            // key is not cleared.
            if (!_values.ContainsKey(encodedName))
                return;

            //
            // explicitly clear the value parent
            //

            valueToRemove.Parent = null;

            //
            // remove from the list of sub values
            //

            _values.Remove(encodedName);
        }

        /// <summary>
        /// Removes the specified registry key value from the virtualized registry
        /// </summary>
        /// <param name="valueName">Name of the value to delete</param>
        public void RemoveValue(string valueName)
        {

            //
            // cannot modify while the package is saving
            //

            if (Package != null && Package.IsSaving)
                throw new InvalidOperationException("Package is currently saving, cannot add or remove registry keys or values.");

            //
            // ignore null key names
            //

            if (string.IsNullOrEmpty(valueName))
                return;

            // Like RemoveKey, the name is taken as already encoded and only lower-cased.
            var encodedName = valueName.ToLowerInvariant();

            //
            // ignore value names that aren't present
            //

            if (!_values.ContainsKey(encodedName))
                return;

            var v = _values[encodedName];

            // Add never stores null, but the guard keeps a null dictionary entry from throwing
            // here.
            if (v != null)
            {

                //
                // explicitly clear the value parent
                //

                v.Parent = null;
            }

            //
            // remove from the list of sub values
            //

            _values.Remove(encodedName);
        }

        /// <summary>
        /// Adds a new registry sub key or value onto this registry key
        /// </summary>
        public void Add(VirtualizedRegistryEntry newEntry)
        {

            //
            // cannot modify while the package is saving
            //

            if (Package != null && Package.IsSaving)
                throw new InvalidOperationException("Package is currently saving, cannot add or remove registry keys or values.");

            //
            // validate
            //

            if (newEntry == null)
                throw new ArgumentNullException("newEntry");

            //
            // update the new entry to contain our package and parent
            //

            newEntry.Package = Package;
            // Package and parent are set before the name check and before the dictionary add, so
            // an entry rejected by a missing name or a duplicate still points at this key.
            newEntry.Parent = this;

            //
            // determine if it is a key or a value
            //

            if (newEntry is VirtualizedRegistryKey)
            {

                //
                // it is a key so, make sure it has a valid name set
                //

                if (string.IsNullOrEmpty(newEntry.Name.Encoded))
                    throw new ArgumentException("No name set for the registry entry to add");

                //
                // generate encoded name
                //

                var encodedName = newEntry.Name.Encoded.ToLowerInvariant();

                //
                // add the item
                //

                _keys.Add(encodedName, (VirtualizedRegistryKey)newEntry);
            }
            else
            {

                //
                // its a value - if it has no name then it replaces the default value
                //

                if (string.IsNullOrEmpty(newEntry.Name.Encoded))
                {
                    // An unnamed value goes through the Default setter, replacing any existing
                    // default together with its flags; no duplicate check is made, unlike named
                    // values and keys.
                    Default = (VirtualizedRegistryValue)newEntry;
                    return;
                }

                //
                // generate encoded name
                //

                var encodedName = newEntry.Name.Encoded.ToLowerInvariant();

                //
                // add the item
                //

                _values.Add(encodedName, (VirtualizedRegistryValue)newEntry);
            }
        }

        //
        // re-files a sub key or value under its new name
        //

        internal bool RenameEntry(VirtualizedRegistryEntry newEntry, string oldName, string newName, out bool alreadyExists)
        {

            // The out parameter must be assigned on every path, including the early returns.
            alreadyExists = false;

            //
            // generate encoded name
            //

            var encodedName = oldName.ToLowerInvariant();
            var newEncodedName = newName.ToLowerInvariant();
            // Names equal apart from case map to the same dictionary slot, so a case-only rename
            // needs no re-filing and always succeeds.
            if (string.Equals(encodedName, newEncodedName, StringComparison.Ordinal))
            {
                return true;
            }

            //
            // determine if it is a key or a value
            //

            if (newEntry is VirtualizedRegistryKey)
            {

                // A clash with another entry fails before anything is removed, so the entry stays
                // filed under its old name.
                if (_keys.ContainsKey(newEncodedName))
                {
                    alreadyExists = true;
                    return false;
                }

                // The old slot may already be missing; the entry is still filed under the new
                // name.
                if (_keys.ContainsKey(encodedName))
                {
                    _keys.Remove(encodedName);
                }

                //
                // add the item
                //

                _keys.Add(newEncodedName, (VirtualizedRegistryKey)newEntry);
            }
            else
            {

                // Values follow the same rule as keys: a name clash leaves the old entry filed
                // under its old name.
                if (_values.ContainsKey(newEncodedName))
                {
                    alreadyExists = true;
                    return false;
                }

                if (_values.ContainsKey(encodedName))
                {
                    _values.Remove(encodedName);
                }

                //
                // add the item
                //

                _values.Add(newEncodedName, (VirtualizedRegistryValue)newEntry);
            }
            return true;
        }

        #endregion



    }
}
