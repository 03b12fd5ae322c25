/*
 * Builds the version-specific lookup state of IntermediateValueManager and answers membership
 * questions against it. The version-taking LoadIntermediateValues picks one CSIDL and non-CSIDL
 * table pair by file format version, and by IsX64 for 4.6. It feeds that pair to the array-taking
 * overload to fill ParserItems, then to LoadVfsAndRegistryMappings to fill the system VFS and
 * registry string caches, before sorting and loading shortnames, reverses and lowercases. The
 * Is... methods scan the filled caches by exact string equality. IsDataOnlyForUserRegistry first
 * cuts %-delimited names out of raw string data at given offsets.
 */
namespace LorveVo.LibV
{
using System;
using System.Collections.Generic;

using LorveVo.LibV.Structures;

/// <summary>
/// A lot of intermediate file locations vary with the softgrid version and it's architecture.
///
/// This class centralizes this configuration.
/// </summary>
public partial class IntermediateValueManager
{
    #region Private members

    /// <summary>
    /// Returns true as soon as any offset yields a name found in _mapOnlyForUserRegistryCache or
    /// _mapOnlyForUserBothCache. Data that is neither a string nor a string array, or that is
    /// empty, gives false. Any exception while slicing makes the whole result false, not just that
    /// offset.
    /// </summary>
    internal bool IsDataOnlyForUserRegistry(Object data, IList<Int32> offsets)
    {
        var intermediateValue = data as String;
        var bytearray = data as String[ ];

        if (bytearray != null)
        {
            // A string array is rebuilt as one string with "\0" after each element, so {"a","b"}
            // becomes "a\0b\0" and offsets index into that joined layout.
            var sb = new System.Text.StringBuilder();

            foreach (var element in bytearray)
            {
                sb.Append(element + "\0");
            }

            intermediateValue = sb.ToString();
        }

        if (string.IsNullOrEmpty(intermediateValue))
        {
            return false;
        }

        try
        {
            foreach (var offset in offsets)
            {
                // Offsets count bytes of UTF-16 text, so they are halved to a character index,
                // e.g. 10 becomes 5; the character at start is skipped and the name begins at
                // start + 1.
                var start = offset / 2; // utf16 stringlength
                var end = intermediateValue.IndexOf('%', start + 1);

                // For "%ABC%" at start 0, end is 4 and length 3, giving "ABC". With no closing
                // '%', end is -1, length goes negative and Substring throws into the catch below.
                var length = end - start - 1;
                // The Length >= end + 4 check keeps the three-character Substring inside the
                // string. When those characters read "%?%", the extracted name runs three
                // characters further.
                if (intermediateValue.Length >= end + 4)
                {
                    if (intermediateValue.Substring(end + 1, 3).Equals("%?%"))
                    {
                        length += 3; // encoded offset length
                    }
                }

                var imValue = intermediateValue.Substring(start + 1, length);
                // Ordinal, case-sensitive comparison; the user-only cache is checked before the
                // both cache, but either match ends the method.
                foreach (var theIxValue in _mapOnlyForUserRegistryCache)
                {
                    if (theIxValue.Equals(imValue))
                    {
                        return true;
                    }
                }

                foreach (var theIxValue in _mapOnlyForUserBothCache)
                {
                    if (theIxValue.Equals(imValue))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Compute the list of system vfs mapped only items.
    /// </summary>
    private void LoadSystemVfsMappings(CsidlPair[] csidlPairs, NonCsidlPair[] nonCsidlPairs)
    {
        // Only pairs that are both VFS_MAP and SYSTEM contribute; CSIDL pairs are added before
        // non-CSIDL ones.
        var systemVfsList = new List<String>();

        foreach (var theIxVal in csidlPairs)
        {
            if (theIxVal.Context != MapContext.VFS_MAP)
            {
                continue;
            }
            if (theIxVal.Type == MapType.SYSTEM)
            {
                // The first and last characters of Variable are dropped, so "%ABC%" gives "ABC",
                // plus a second entry "ABC~". A Variable shorter than two characters makes
                // Substring throw.
                systemVfsList.Add(theIxVal.Variable.Substring(1, theIxVal.Variable.Length - 2));
                systemVfsList.Add(theIxVal.Variable.Substring(1, theIxVal.Variable.Length - 2) + "~");
            }
        }

        foreach (var theIxVal in nonCsidlPairs)
        {
            if (theIxVal.Context != MapContext.VFS_MAP)
            {
                continue;
            }
            if (theIxVal.Type == MapType.SYSTEM)
            {
                systemVfsList.Add(theIxVal.Variable.Substring(1, theIxVal.Variable.Length - 2));
                systemVfsList.Add(theIxVal.Variable.Substring(1, theIxVal.Variable.Length - 2) + "~");
            }
        }
        // The list is copied into a fixed array that replaces the previous cache; duplicates are
        // kept.
        _mapOnlyForSystemVfsCache = new String[systemVfsList.Count];
        systemVfsList.CopyTo(_mapOnlyForSystemVfsCache);
    }

    /// <summary>
    /// Check if the given string is only mapped in the system vfs area
    /// </summary>
    private bool IsMappedOnlyForSystemVfs(String imValue)
    {
        foreach (var note in _mapOnlyForSystemVfsCache)
        {
            if (note.Equals(imValue))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Compute the registry mapped only items to the system registry.
    /// </summary>
    private void LoadSystemRegistryMappings(CsidlPair[] csidlPairs, NonCsidlPair[] nonCsidlPairs)
    {
        // Same scheme as the VFS list, but selecting VRG_MAP pairs of SYSTEM type.
        var systemRegList = new List<string>();

        foreach (var theIxVal in csidlPairs)
        {
            if (theIxVal.Context != MapContext.VRG_MAP)
            {
                continue;
            }
            if (theIxVal.Type == MapType.SYSTEM)
            {
                systemRegList.Add(theIxVal.Variable.Substring(1, theIxVal.Variable.Length - 2));
                systemRegList.Add(theIxVal.Variable.Substring(1, theIxVal.Variable.Length - 2) + "~");
            }
        }

        foreach (var theIxVal in nonCsidlPairs)
        {
            if (theIxVal.Context != MapContext.VRG_MAP)
            {
                continue;
            }
            if (theIxVal.Type == MapType.SYSTEM)
            {
                systemRegList.Add(theIxVal.Variable.Substring(1, theIxVal.Variable.Length - 2));
                systemRegList.Add(theIxVal.Variable.Substring(1, theIxVal.Variable.Length - 2) + "~");
            }
        }
        _mapOnlyForSystemRegistryCache = new String[ systemRegList.Count ];
        systemRegList.CopyTo(_mapOnlyForSystemRegistryCache);
    }

    /// <summary>
    /// Ceck if mapped onlyto system vitual registry
    /// </summary>
    internal bool IsMappedOnlyForSystemVirtualRegistry(String imValue)
    {
        // Exact ordinal match against the system registry cache; an empty cache gives false.
        foreach (var note in _mapOnlyForSystemRegistryCache)
        {
            if (note.Equals(imValue))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Check if the string is mapped only
    /// </summary>
    private bool IsMappedOnlyForVirtualRegistry(String imValue)
    {
        // True when the value is in either the system or the user registry cache.
        foreach (var note in _mapOnlyForSystemRegistryCache)
        {
            if (note.Equals(imValue))
            {
                return true;
            }
        }
        foreach (var note in _mapOnlyForUserRegistryCache)
        {
            if (note.Equals(imValue))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Cache the given lists
    /// </summary>
    private void LoadVfsAndRegistryMappings(CsidlPair[] csidlPairs, NonCsidlPair[] nonCsidlPairs)
    {
        // Each call rebuilds its own cache from the same two tables.
        LoadSystemVfsMappings(csidlPairs, nonCsidlPairs);
        LoadUserRegistryMappings(csidlPairs, nonCsidlPairs);
        LoadSystemRegistryMappings(csidlPairs, nonCsidlPairs);
    }

    /// <summary>
    /// Load the intermediate values.
    /// </summary>
    private void LoadIntermediateValues(CsidlPair[] csidlPairs, NonCsidlPair[] nonCsidlPairs)
    {
        // ParserItems below only takes variables that are keys of Mappings once these two calls
        // have run.
        LoadCsidlMappings(csidlPairs);
        LoadNonCsidlMappings(nonCsidlPairs);
        
        // Capacity is the combined table length, an upper bound since unmapped variables are
        // skipped.
        ParserItems = new List<ParserItem>(csidlPairs.Length + nonCsidlPairs.Length);

        foreach (var theValueNode in csidlPairs)
        {
            // A variable without a Mappings entry is skipped silently. Each kept item stores the
            // mapped value, the variable and the context and type as their enum names.
            if (!Mappings.ContainsKey(theValueNode.Variable))
            {
                continue;
            }
            ParserItems.Add(new ParserItem(
                Mappings[theValueNode.Variable], theValueNode.Variable, theValueNode.Context.ToString(), theValueNode.Type.ToString())
				);
        }

        var nonCsidlList = nonCsidlPairs;
        foreach (var theNonCsidl in nonCsidlList)
        {
            if (!Mappings.ContainsKey(theNonCsidl.Variable))
            {
                continue;
            }
            ParserItems.Add(new ParserItem(
                Mappings[theNonCsidl.Variable], theNonCsidl.Variable, theNonCsidl.Context.ToString(), theNonCsidl.Type.ToString())
				);
        }
    }

    private bool LoadIntermediateValues(SftFileformatVersion versionToLoad)
    {
        // Each supported version loads ParserItems first and then the VFS and registry caches from
        // the same table pair.
        switch (versionToLoad)
        {
            case SftFileformatVersion.Version2xTo3x:
                this.LoadIntermediateValues(Softgrid3CsidlMappings, Softgrid3NonCsidlMappings);
                LoadVfsAndRegistryMappings(Softgrid3CsidlMappings, Softgrid3NonCsidlMappings);
                break;
            case SftFileformatVersion.Version4x:
                this.LoadIntermediateValues(Softgrid4CsidlMappings, Softgrid4NonCsidlMappings);
                LoadVfsAndRegistryMappings(Softgrid4CsidlMappings, Softgrid4NonCsidlMappings);
                break;
            case SftFileformatVersion.Version45:
                this.LoadIntermediateValues(AppV45CsidlMappings, AppV45NonCsidlMappings);
                LoadVfsAndRegistryMappings(AppV45CsidlMappings, AppV45NonCsidlMappings);
                break;
            case SftFileformatVersion.Version46:
                // Only version 4.6 chooses tables by architecture.
                if (IsX64)
                {
                    this.LoadIntermediateValues(AppV46x64CsidlMappings, AppV46x64NonCsidlMappings);
                    LoadVfsAndRegistryMappings(AppV46x64CsidlMappings, AppV46x64NonCsidlMappings);
                }
                else
                {
                    this.LoadIntermediateValues(AppV46x86CsidlMappings, AppV46x86NonCsidlMappings);
                    LoadVfsAndRegistryMappings(AppV46x86CsidlMappings, AppV46x86NonCsidlMappings);
                }
                break;
            default:
                // An unknown version returns false before anything is loaded or sorted.
                return false;
        }

        SortLoadedMappings();

        // Each of the three loads runs even if an earlier one fails, since the results are stored
        // before being combined. The method succeeds only when all three report true.
        var shortnamesLoaded = LoadShortnames();
        var reversesLoaded = LoadReverses();
        var lowercasesLoaded = LoadLowercases();

        return shortnamesLoaded && reversesLoaded && lowercasesLoaded;
    }
    #endregion
}
}
