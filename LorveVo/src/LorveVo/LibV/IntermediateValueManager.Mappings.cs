/*
 * Builds and maintains per-version tables that map %KEY% placeholder tokens to concrete values and
 * back. LoadIntermediateValues creates one instance per SftFileformatVersion and keeps them in the
 * static _versionInstances. Until that load sets _initialized, the shared-value updates do nothing
 * and HasIntermediateValue throws. Changing a shared value such as the virtual drive goes through
 * SetMappingToAllInstances. It rewrites each instance's forward and reverse tables and clears its
 * lazily built mapping caches, so the next read of ActiveMappings, Mappings or MsiMappings
 * rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using LorveVo.LibV.Structures;
using LorveVo.LibV.Utility;

namespace LorveVo.LibV
{
    public partial class IntermediateValueManager
    {
        /// <summary>
        /// Lazily builds a dictionary keyed by each intermediate name wrapped in percent signs, so
        /// key SFT_MNT with value Q: becomes "%SFT_MNT%" -&gt; "Q:". The cached dictionary itself
        /// is returned, so a caller that modifies it changes the cached copy until
        /// SetMappingToAllInstances or InvalidateActiveMappings sets the field to null.
        /// </summary>
        public IDictionary<string, string> ActiveMappings
        {
            get
            {
                if (_activeMappingsCache != null)
                    return _activeMappingsCache;

                _activeMappingsCache = new Dictionary<string, string>(_intermediateValues.Count);

                foreach (var pair in _intermediateValues)
                {
                    _activeMappingsCache.Add("%" + pair.Key + "%", pair.Value);
                }

                return _activeMappingsCache;
            }
        }

        /// <summary>
        /// Built the same way as ActiveMappings but cached in its own field.
        /// InvalidateActiveMappings and SetMappingToAllInstances clear both fields together.
        /// </summary>
        private IDictionary<string, string> Mappings
        {
            get
            {
                if (_activeMappingsCachePrivate != null)
                    return _activeMappingsCachePrivate;

                _activeMappingsCachePrivate = new Dictionary<string, string>(_intermediateValues.Count);

                foreach (var pair in _intermediateValues)
                {
                    _activeMappingsCachePrivate.Add("%" + pair.Key + "%", pair.Value);
                }

                return _activeMappingsCachePrivate;
            }
        }

        /// <summary>
        /// Applies the same percent-sign wrapping to _msiPathValues. SetMappingToAllInstances
        /// clears this cache, while InvalidateActiveMappings leaves it untouched.
        /// </summary>
        private IDictionary<string, string> MsiMappings
        {
            get
            {
                if (_activeMsiMappingsCachePrivate != null)
                    return _activeMsiMappingsCachePrivate;

                _activeMsiMappingsCachePrivate = new Dictionary<string, string>(_msiPathValues.Count);

                foreach (var pair in _msiPathValues)
                {
                    _activeMsiMappingsCachePrivate.Add("%" + pair.Key + "%", pair.Value);
                }

                return _activeMsiMappingsCachePrivate;
            }
        }

        /// <summary>
        /// Leaves IsX64 unchanged when GetNativeSystemInfo fails, so a failed query reads the same as
        /// non-64-bit hardware. Processor types other than X64 also leave it unchanged.
        /// </summary>
        private static void DetectX64()
        {
            Win32Api.SYSTEM_INFO info;
            try
            {
                Win32Api.GetNativeSystemInfo(out info);
            }
            catch
            {
                return;
            }

            switch ((LorveVo.LibV.Structures.ProcessorFamily)info.processorType)
            {
                case LorveVo.LibV.Structures.ProcessorFamily.X64:
                    // IsX64 is only ever set to true here, so a true value from an earlier call
                    // stays true.
                    IsX64 = true;
                    break;
            }
        }

        /// <summary>
        /// Clears the two general mapping caches on every version instance, and does nothing until
        /// LoadIntermediateValues has set _initialized.
        /// </summary>
        private static void InvalidateActiveMappings()
        {
            if (!_initialized)
                return;

            foreach (var inval in _versionInstances.Values)
            {
                inval._activeMappingsCache = null;
                inval._activeMappingsCachePrivate = null;
            }
        }

        public static String AllUsersProfileDirectory { get; private set; }
        public static string ProfilesDirectory
        {
            get { return _profilesDirectory; }
        }

        public static string UserProfileDirectory
        {
            get { return _userProfileDirectory; }
        }

        public static string VirtualDrive
        {
            get { return _virtualDrive; }
            set
            {
                if (value == null)
                    return;
                InvalidateActiveMappings();

                // Normalizes the value to an upper-case drive letter plus colon: "q:\apps" becomes
                // "Q:" and "d" becomes "D:". An empty string skips both branches and is stored as
                // is, while null returns early and keeps the old drive.
                if (value.Length > 1)
                    value = value.Substring(0, 1).ToUpperInvariant() + ":";
                else if (value.Length == 1)
                    value = value.ToUpperInvariant() + ":";

                // The field is updated even before initialization, but SetMappingToAllInstances
                // only pushes the SFT_MNT and SFT_MNT~ entries into the instances once
                // _initialized is set.
                _virtualDrive = value;
                SetMappingToAllInstances("SFT_MNT", value);
                SetMappingToAllInstances("SFT_MNT~", value);
            }
        }

        public static string CurrentSid
        {
            get { return _currentSid; }
        }

        internal bool HasIntermediateValue(string stringToTest)
        {
            if (!_initialized)
                throw new InvalidOperationException("Intermediate value mappings couldn't be created");

            // Matching is case-sensitive on the full "%KEY%" token, so "%SFT_MNT%\x" matches key
            // SFT_MNT while "%sft_mnt%\x" does not.
            if (String.IsNullOrEmpty(stringToTest))
                return false;

            foreach (var s in _intermediateValues.Keys)
            {
                if (stringToTest.Contains("%" + s + "%"))
                    return true;
            }

            return false;
        }

        internal bool HasIntermediateValue(string[] stringsToTest)
        {
            if (!_initialized)
                throw new InvalidOperationException("Intermediate value mappings couldn't be created");

            if (stringsToTest == null)
                return false;

            // Returns true as soon as any element contains any token, checking each element
            // against every key in turn.
            for (var i = 0; i < stringsToTest.Length; i++)
            {
                var stringToTest = stringsToTest[i];
                foreach (var s in _intermediateValues.Keys)
                {
                    if (stringToTest.Contains("%" + s + "%"))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Convenience overload with every mapping flag off; the offsets list it receives is
        /// discarded.
        /// </summary>
        public string EncodeString(string stringToEncode)
        {
            IList<int> valueOffsets = null;
            return EncodeString(stringToEncode, false, false, false, out valueOffsets);
        }

        internal string EncodeString(string stringToEncode, bool mapForVfs, bool mapForVreg, bool mapForVregData,
            out IList<int> valueOffsets)
        {
            // Delegates with the fifth flag fixed to false and passes the caller's out list
            // straight through.
            return EncodeString(stringToEncode, mapForVfs, mapForVreg, mapForVregData, false, out valueOffsets);
        }

        private static void SetMappingToAllInstances(string imKey, string imValue)
        {
            if (!_initialized)
                return;

            foreach (var inst in _versionInstances.Values)
            {
                string oldValue = null;
                // A new key also gets its lower-cased form recorded in _intermediateValuesLC. An
                // existing key keeps its LC entry, because only its value changes.
                if (!inst._intermediateValues.ContainsKey(imKey))
                {
                    inst._intermediateValues.Add(imKey, imValue);
                    inst._intermediateValuesLC.Add(imKey, imKey.ToLowerInvariant());
                }
                else
                {
                    oldValue = inst._intermediateValues[imKey];
                    inst._intermediateValues[imKey] = imValue;
                }

                // Purges the replaced value from every reverse table, including its lower-cased
                // and colon-to-question-mark forms ("Q:" gives "Q?" and "q?"). Without this,
                // reverse lookup would keep producing the key for the stale value.
                if (oldValue != null)
                {
                    inst._reverseValues.Remove(oldValue);
                    inst._reverseValuesLC.Remove(oldValue);
                    inst._reverseValuesInPathOrder.Remove(oldValue);
                    inst._reverseValuesLCInPathOrder.Remove(oldValue.ToLowerInvariant());

                    inst._reverseMsiPathValuesInPathOrder.Remove(oldValue.Replace(":", "?"));
                    inst._reverseMsiPathValuesLCInPathOrder.Remove(oldValue.Replace(":", "?").ToLowerInvariant());
                }

                // If another key already owns this value, the reverse map keeps that first owner.
                // VirtualDrive sets SFT_MNT before SFT_MNT~ with the same value, so reverse lookup
                // of the drive yields SFT_MNT.
                if (!inst._reverseValues.ContainsKey(imValue))
                    inst._reverseValues.Add(imValue, imKey);

                if (!inst._reverseValuesLC.ContainsKey(imValue))
                    inst._reverseValuesLC.Add(imValue, imValue.ToLowerInvariant());

                if (!inst._reverseValuesInPathOrder.Contains(imValue))
                    inst._reverseValuesInPathOrder.Add(imValue);
                // Each list is re-sorted with ReversePathLengthComparer after the insertion check,
                // whether or not anything was added.
                inst._reverseValuesInPathOrder.Sort(new ReversePathLengthComparer());
                if (!inst._reverseValuesLCInPathOrder.Contains(imValue.ToLowerInvariant()))
                    inst._reverseValuesLCInPathOrder.Add(imValue.ToLowerInvariant());
                inst._reverseValuesLCInPathOrder.Sort(new ReversePathLengthComparer());

                if (!inst._reverseMsiPathValuesInPathOrder.Contains(imValue.Replace(":", "?")))
                    inst._reverseMsiPathValuesInPathOrder.Add(imValue.Replace(":", "?"));
                inst._reverseMsiPathValuesInPathOrder.Sort(new ReversePathLengthComparer());
                if (!inst._reverseMsiPathValuesLCInPathOrder.Contains(imValue.Replace(":", "?").ToLowerInvariant()))
                    inst._reverseMsiPathValuesLCInPathOrder.Add(imValue.Replace(":", "?").ToLowerInvariant());
                inst._reverseMsiPathValuesLCInPathOrder.Sort(new ReversePathLengthComparer());

                // Clearing all three caches forces the %KEY% dictionaries to be rebuilt from the
                // updated values on next access.
                inst._activeMappingsCache = null;
                inst._activeMappingsCachePrivate = null;
                inst._activeMsiMappingsCachePrivate = null;
            }
        }

        private static void LoadIntermediateValues()
        {
            IntermediateValueManager virtIm;
            IntermediateValueManager v40im;
            try
            {
                // Instances are registered one by one. If any constructor throws, those already
                // added remain in _versionInstances but _initialized ends up false, so the static
                // update methods skip them and HasIntermediateValue throws.
                var v20x = new IntermediateValueManager(SftFileformatVersion.Version2xTo3x);
                _versionInstances.Add(SftFileformatVersion.Version2xTo3x, v20x);

                v40im = new IntermediateValueManager(SftFileformatVersion.Version4x);
                _versionInstances.Add(SftFileformatVersion.Version4x, v40im);

                var v45 = new IntermediateValueManager(SftFileformatVersion.Version45);
                _versionInstances.Add(SftFileformatVersion.Version45, v45);

                virtIm = new IntermediateValueManager(SftFileformatVersion.Version46);
                _versionInstances.Add(SftFileformatVersion.Version46, virtIm);

                // Reached only after all four versions are registered.
                _initialized = true;
            }
            catch (Exception)
            {
                _initialized = false;
            }

        }
    }
}
