using System;
using System.Collections.Generic;
using System.Text;
using LorveVo.LibV.Encoder;
using LorveVo.LibV.Exceptions;
using LorveVo.LibV.Structures;
using LorveVo.LibV.Utility;

namespace LorveVo.LibV
{
    /// <summary>
    /// Keep track of changes made to assets (shortname changes etc.) 
    /// </summary>
    public partial class IntermediateValueManager
    {
        /// <summary>
        /// Gets the short file names and shortens them
        /// </summary>
        /// <returns>True if successful, otherwise false.</returns>
        private bool LoadShortnames()
        {
            try
            {
                int result = 0;
                StringBuilder sb = new StringBuilder(1024);

                // Collected first and added after the loop, because adding to _intermediateValues
                // while enumerating it would throw.
                List<KeyValuePair<string, string>> shortNames = new List<KeyValuePair<string, string>>(_intermediateValues.Count);

                List<KeyValuePair<string, string>> shortMsiPaths = new List<KeyValuePair<string, string>>(_intermediateValues.Count);

                foreach (KeyValuePair<string, string> kvp in _intermediateValues)
                {
                    if (kvp.Value.StartsWith(@"\\"))
                    {
                        // A UNC path "\\server\share" becomes "\\?\UNC\server\share": Substring(1)
                        // drops one leading backslash so the prefix supplies it.
                        result = Win32Api.GetShortPathNameW(@"\\?\UNC" + kvp.Value.Substring(1), sb, sb.Capacity);
                    }
                    else
                    {
                        // The "\\?\" prefix lifts the MAX_PATH limit; the result keeps the prefix,
                        // so it is cut off again below.
                        result = Win32Api.GetShortPathNameW(@"\\?\" + kvp.Value, sb, sb.Capacity);
                    }

                    // GetShortPathNameW returns 0 on failure, for example when the path does not
                    // exist; a value above the buffer capacity is also nonzero, so it is accepted
                    // here.
                    if (result != 0)
                    {
                        // Substring(4) strips the four-character "\\?\" prefix. For a UNC result
                        // the eight-character "\\?\UNC\" prefix is replaced by "\\".
                        string shortName = kvp.Value.StartsWith(@"\\") ? @"\\" + sb.ToString().Substring(8) : sb.ToString().Substring(4);
                        // The short form is stored under the original key with a '~' suffix, so
                        // "SFT_MNT" also gets "SFT_MNT~".
                        shortNames.Add(new KeyValuePair<string, string>(kvp.Key + '~', shortName));

                        // If this is a drive letter path, replace the drive colon with '?' for the msi path.
                        char c = shortName[1];
                        if (c.Equals(':'))
                        {
                            // "C:\PROGRA~1" becomes "C?\PROGRA~1" and is stored under key +
                            // "~%%?".
                            shortName = shortName.Substring(0, 1) + "?" + shortName.Substring(2);

                            shortMsiPaths.Add(new KeyValuePair<string, string>(kvp.Key + "~%%?", shortName));
                        }
                    }
                    else
                    {
                        // We was unable to shorten the path, the path probably doesn't exist.
                        // We need the msi path shortname even though the path was not shortened in case it doesn't exists
                        // because the msi will need this path when it reinstalls the component.
                        if (kvp.Key.Equals("SFT_MNT"))
                        {
                            shortNames.Add(new KeyValuePair<string, string>(kvp.Key + '~', kvp.Value));
                        }
                    }
                }

                foreach (KeyValuePair<string, string> kvp in shortNames)
                {
                    // Add throws on a key that already exists, for example when this runs twice;
                    // the catch then returns false after part of the values were added.
                    _intermediateValues.Add(kvp.Key, kvp.Value);
                }

                foreach (KeyValuePair<string, string> kvp in shortMsiPaths)
                {
                    _msiPathValues.Add(kvp.Key, kvp.Value);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reverese the short file name mapping. We will need to change these back before our MSI is generated.
        /// </summary>
        /// <returns>True if successful, otherwise false.</returns>
        private bool LoadReverses()
        {
            try
            {
                foreach (KeyValuePair<string, string> kvp in _intermediateValues)
                {
                    // Several keys can share one value, such as a path that is already short. Only
                    // the first key in enumeration order is kept for that value.
                    if (!_reverseValues.ContainsKey(kvp.Value))
                    {
                        _reverseValues.Add(kvp.Value, kvp.Key);
                    }
                }

                foreach (KeyValuePair<string, string> kvp in _msiPathValues)
                {
                    if (!_reverseMsiPathValues.ContainsKey(kvp.Value))
                    {
                        _reverseMsiPathValues.Add(kvp.Value, kvp.Key);
                    }
                }

                // Normal values replacement must be path order (longest path first) 
                // instead of alpha order to avoid partial short name replacement (msi db can handle its own).
                _reverseValuesInPathOrder.AddRange(_reverseValues.Keys);
                // Longest first, so a long path is replaced before any shorter path that is its
                // prefix. Otherwise "C:\A" could replace part of "C:\A\B" first.
                _reverseValuesInPathOrder.Sort(new ReversePathLengthComparer());

                _reverseMsiPathValuesInPathOrder.AddRange(_reverseMsiPathValues.Keys);
                _reverseMsiPathValuesInPathOrder.Sort(new ReversePathLengthComparer());
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the lowercase paths of the intermediate values, used for case insenstive replacement
        /// </summary>
        /// <returns>True if successful, otherwise false.</returns>
        private bool LoadLowercases()
        {
            try
            {
                foreach (KeyValuePair<string, string> kvp in _intermediateValues)
                {
                    // Each LC map is keyed by the original string and holds its lowercase form, so
                    // the original text can be found from a case-insensitive match.
                    _intermediateValuesLC.Add(kvp.Key, kvp.Key.ToLowerInvariant());
                }

                foreach (KeyValuePair<string, string> kvp in _reverseValues)
                {
                    _reverseValuesLC.Add(kvp.Key, kvp.Key.ToLowerInvariant());
                }

                foreach (KeyValuePair<string, string> kvp in _msiPathValues)
                {
                    _msiPathValuesLC.Add(kvp.Key, kvp.Key.ToLowerInvariant());
                }

                foreach (KeyValuePair<string, string> kvp in _reverseMsiPathValues)
                {
                    _reverseMsiPathValuesLC.Add(kvp.Key, kvp.Key.ToLowerInvariant());
                }

                // Normal values replacement must be path order (longest path first) 
                // instead of alpha order to avoid partial short name replacement (msi db can handle its own).
                _reverseValuesLCInPathOrder.AddRange(_reverseValuesLC.Values);
                // The sorted lists hold the lowercase forms, so matches against them must be made
                // on lowercased text.
                _reverseValuesLCInPathOrder.Sort(new ReversePathLengthComparer());

                _reverseMsiPathValuesLCInPathOrder.AddRange(_reverseMsiPathValuesLC.Values);
                _reverseMsiPathValuesLCInPathOrder.Sort(new ReversePathLengthComparer());

            }
            catch
            {
                // Any failure, including a duplicate key from an earlier run, gives false, and the
                // maps may be left partly filled.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the user registry mappings into user only maps which are persisted.
        /// </summary>
        /// <param name="csidlPairs">Collection of csidl paths.</param>
        /// <param name="nonCsidlPairs">Collection of non-csidl paths.</param>
        private void LoadUserRegistryMappings(CsidlPair[] csidlPairs, NonCsidlPair[] nonCsidlPairs)
        {
            List<string> mofCache = new List<string>();
            List<string> vrgCache = new List<string>();

            foreach (CsidlPair kvp in csidlPairs)
            {
                if (kvp.Context == MapContext.VRG_MAP && kvp.Type == MapType.PSR_DataUser)
                {
                    // Variable is expected to be wrapped in one delimiter at each end, for example
                    // "%X%" gives "X". A string shorter than 2 throws. Both the plain name and the
                    // short-name '~' form are recorded.
                    mofCache.Add(kvp.Variable.Substring(1, kvp.Variable.Length - 2));
                    mofCache.Add(kvp.Variable.Substring(1, kvp.Variable.Length - 2) + '~');
                }

                // These are separate ifs, not else-if, so a pair is matched against each context
                // on its own.
                if (kvp.Context == MapContext.UR_ONLY && kvp.Type == MapType.PSR_DataUser)
                {
                    vrgCache.Add(kvp.Variable.Substring(1, kvp.Variable.Length - 2));
                    vrgCache.Add(kvp.Variable.Substring(1, kvp.Variable.Length - 2) + '~');
                }
            }

            foreach (NonCsidlPair kvp in nonCsidlPairs)
            {
                if (kvp.Context == MapContext.VRG_MAP && kvp.Type == MapType.PSR_DataUser)
                {
                    mofCache.Add(kvp.Variable.Substring(1, kvp.Variable.Length - 2));
                    mofCache.Add(kvp.Variable.Substring(1, kvp.Variable.Length - 2) + '~');
                }

                if (kvp.Context == MapContext.UR_ONLY && kvp.Type == MapType.PSR_DataUser)
                {
                    vrgCache.Add(kvp.Variable.Substring(1, kvp.Variable.Length - 2));
                    vrgCache.Add(kvp.Variable.Substring(1, kvp.Variable.Length - 2) + '~');
                }
            }

            // The caches are replaced, not merged, so each call keeps only the current pairs.
            this._mapOnlyForUserRegistryCache = new string[mofCache.Count];
            mofCache.CopyTo(_mapOnlyForUserRegistryCache);

            this._mapOnlyForUserBothCache = new string[vrgCache.Count];
            vrgCache.CopyTo(_mapOnlyForUserBothCache);
        }

    }
}
