/*
 * Holds an XML-serialized registry tree as a list of root TRegKey objects and aggregates over it
 * by passing counts, value gathering and post-deserialization to each root key. Path-based methods
 * split the key path on backslashes, drop empty segments, and match names ignoring case. AddKey
 * merges a key tree into an existing root of the same name, GetOrCreateKey builds any missing keys
 * under RootKeys, TryGetKey only reads, and GetKeyFromPath builds a detached chain.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BusinessLayer.Utils.Interfaces;
using System.Collections.ObjectModel;
using System.Linq;

namespace BusinessLayer.TreeProcessing.ImportExport
{


    [XmlRoot("registry")]
    public class TRegistry : IPostDeserialize
    {
        public TRegistry()
        {
            RootKeys = new List<TRegKey>();
        }

        #region properties

        [XmlElement("key")]
        public List<TRegKey> RootKeys
        {
            get;
            set;
        }

        /// <summary>
        /// Counts the included registries
        /// </summary>
        public uint IncludedRegistriesCount
        {
            get
            {
                // Adds up each root key's count; with no root keys the result is 0.
                uint c = 0;
                foreach (TRegKey k in RootKeys)
                {
                    c += k.IncludedRegistriesCount;
                }
                return c;
            }
        }
        #endregion


        #region methods
        public long CalculateTotalRegistryCount()
        {
            // A long is used for this running total, while IncludedRegistriesCount keeps a uint.
            long count = 0;
            foreach (TRegKey key in RootKeys)
            {
                count += key.CalculateTotalRegistryCount();
            }

            return count;
        }

        public void AddKey(TRegKey rootKey)
        {
            TRegKey existingKey = null;
            // The loop does not break, so if several root names match, the last one is used; names
            // are compared after ToLower.
            foreach (TRegKey regkey in RootKeys)
            {
                if (regkey.Name.ToLower() == rootKey.Name.ToLower())
                {
                    existingKey = regkey;
                }
            }

            if (existingKey == null)
            {
                // With no match, the passed object itself becomes a new root, not a copy.
                RootKeys.Add(rootKey);
            }
            else
            {
                // On a match, the existing key is marked included first, then the incoming subkeys
                // and values are merged into it one by one through TRegKey.AddKey and AddValue.
                existingKey.IncludeKey();
                foreach (TRegKey sub in rootKey.SubKeys)
                {
                    existingKey.AddKey(sub);
                }
                foreach (TRegValue val in rootKey.Values)
                {
                    existingKey.AddValue(val);
                }
            }
        }

        public TRegKey GetKeyFromPath(string keypath)
        {
            // Empty segments are dropped, so "HKLM\\Software\" gives ["HKLM", "Software"]; an
            // empty path gives no segments and a null result.
            string[] keyNames = keypath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            TRegKey key = null;
            foreach (string keyName in keyNames)
            {
                if (key == null)
                {
                    key = new TRegKey(keyName);
                }
                else
                {
                    // The value returned by AddKey becomes the parent for the next segment, so the
                    // deepest key is returned. The chain is never added to RootKeys.
                    key = key.AddKey(new TRegKey(keyName));
                }
            }

            return key;
        }

        /// <summary>
        /// Gets the existing key or creates new one if it does not exist
        /// </summary>
        /// <param name="keypath">Registry key path</param>
        /// <returns>Existing or created registry key</returns>
        public TRegKey GetOrCreateKey(string keypath)
        {
            // For example, "HKCU\Software\App" gives ["HKCU", "Software", "App"]; HKCU is found or
            // added under RootKeys, then each later segment is found or created under the one
            // before.
            string[] keyNames = keypath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            // Throws when the path has no segments, because keyNames[0] must exist.
            var key = RootKeys.FirstOrDefault(k => k.Name.Equals(keyNames[0], StringComparison.InvariantCultureIgnoreCase));

                if (key == null)
                {
                    key = new TRegKey(keyNames[0]);
                    RootKeys.Add(key);
                }

            foreach (string name in keyNames.Skip(1))
            {
                TRegKey subkey = null;
                // A null SubKeys is treated as no match, so AddKey is called to create the child.
                if (key.SubKeys != null)
                                  subkey = key.SubKeys.FirstOrDefault(k => k.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));

                if (subkey == null)
                {
                    subkey = key.AddKey(new TRegKey(name));
                }

                // The walk goes one level deeper, so the key returned is the one named by the last
                // segment.
                key = subkey;
            }
            return key;
        }

        /// <summary>
        /// Gets the registry key by its path.
        /// </summary>
        /// <param name="keypath">Registry key path</param>
        /// <param name="key">If key was found, returns the registry key, otherwise null</param>
        /// <returns>True if key was found</returns>
        public bool TryGetKey(string keypath, out TRegKey key)
        {
            // As in GetOrCreateKey, an empty path makes keyNames[0] throw; a missing segment stops
            // the walk and leaves key null.
            string[] keyNames = keypath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            key = RootKeys.FirstOrDefault(k => k.Name.Equals(keyNames[0], StringComparison.InvariantCultureIgnoreCase));

            foreach (string name in keyNames.Skip(1))
            {
                if (key == null) break;

                key = key.SubKeys.FirstOrDefault(k => k.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            }
            // A miss at the root level leaves key null before the loop starts, so the result is
            // false.
            return key != null;
        }
        #endregion

        #region IPostDeserialize methods

        public void PostDeserialized()
        {
            foreach (TRegKey k in RootKeys)
            {
                k.PostDeserialized();
            }
        }
        #endregion

        /// <summary>
        /// Returns the copy of TRegistry values
        /// </summary>
        public ReadOnlyCollection<TRegValue> GetValues()
        {
            // Guards against RootKeys being set to null by a setter or the serializer.
            if (RootKeys == null)
            {
                return new ReadOnlyCollection<TRegValue>(new List<TRegValue>());
            }

            return GetValues(RootKeys).AsReadOnly();
        }

        public ReadOnlyCollection<TRegKey> GetAllKeys(Func<TRegKey, bool> condition = null)
        {
            List<TRegKey> keys = new List<TRegKey>();

            foreach (TRegKey k in RootKeys)
            {
                // As with directories, the condition only filters the key itself; its subkeys are
                // still gathered with the same condition.
                if (condition == null || (condition != null && condition(k)))
                {
                    keys.Add(k);
                }

                keys.AddRange(k.GetAllSubkeys(condition));
            }

            return keys.AsReadOnly();
        }

        private List<TRegValue> GetValues(List<TRegKey> keys)
        {
            List<TRegValue> values = new List<TRegValue>();

            // Depth-first: each key's own values come before those of its subkeys.
            foreach (TRegKey k in keys)
            {
                values.AddRange(k.Values);
                values.AddRange(GetValues(k.SubKeys));
            }

            return values;
        }

        public Dictionary<State, uint> RegistryValuesInfo(IncExcl type)
        {
            // All four keys start at zero, so the result has them even with no root keys; each
            // root key then updates the same dictionary.
            Dictionary<State, uint> result = new Dictionary<State, uint>();
            result[State.Added] = 0;
            result[State.Changed] = 0;
            result[State.Deleted] = 0;
            result[State.Total] = 0;
            foreach (TRegKey k in RootKeys)
            {
                k.IncrementRegistryValuesInfo(ref result, type);
            }
            return result;
        }
    }
}
