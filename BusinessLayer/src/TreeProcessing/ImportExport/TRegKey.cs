/*
 * Models a registry key as a node in an import/export tree that serializes to XML, can be built
 * from a parsed registry tree, merges with other keys and writes itself out as .reg text. Each key
 * owns lists of values and subkeys and keeps a ParentKey link, which is not serialized and is
 * rebuilt by PostDeserialized after loading. Name lookups ignore case. AddValue and AddKey merge
 * duplicates, asking the user once through the shared Overwrite flag until OverwriteReset clears
 * it. Adding content calls IncludeKey, so the key and all its ancestors become Included. Export
 * walks the tree depth-first, writing key headers, value lines or deletion markers for the chosen
 * include or exclude side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Helpers;
using BusinessLayer.Utils.Interfaces;
using BusinessLayer.DiffModel.AppSettings;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryEntity;
using VALVINEX.Common.RegistryParser.DataModel.RegistryKeyBase;
using Microsoft.Win32;
using System.Xml.Serialization;
using BusinessLayer.Enums.AppV;

namespace BusinessLayer.TreeProcessing.ImportExport
{
    [XmlRoot("key")]
    public class TRegKey : TNode, IPostDeserialize
    {
        

        /// <summary>
        /// Maps both the short and the long spelling of each hive name to the matching RegistryKey
        /// root; it is filled once in the static constructor.
        /// </summary>
        private static readonly Dictionary<string, RegistryKey> registryRoots = new Dictionary<string, RegistryKey>();

        /// <summary>
        /// Matches the leading hive token of a path, such as "HKLM" in "HKLM\Software", and stops
        /// at the first backslash because \w does not match it.
        /// </summary>
        private static readonly Regex registryRootRegexp = new Regex(@"^HK\w+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        static TRegKey()
        {
            registryRoots.Add(@"HKCR", Registry.ClassesRoot);
            registryRoots.Add(@"HKEY_CLASSES_ROOT", Registry.ClassesRoot);
            registryRoots.Add(@"HKCU", Registry.CurrentUser);
            registryRoots.Add(@"HKEY_CURRENT_USER", Registry.CurrentUser);
            registryRoots.Add(@"HKLM", Registry.LocalMachine);
            registryRoots.Add(@"HKEY_LOCAL_MACHINE", Registry.LocalMachine);
            registryRoots.Add(@"HKU", Registry.Users);
            registryRoots.Add(@"HKEY_USERS", Registry.Users);
            registryRoots.Add(@"HKCC", Registry.CurrentConfig);
            registryRoots.Add(@"HKEY_CURRENT_CONFIG", Registry.CurrentConfig);
        }

        /// <summary>
        /// Starts with empty value and subkey lists so the counting, lookup and export members can
        /// iterate without null checks; XML deserialization also creates keys through this
        /// constructor.
        /// </summary>
        public TRegKey()
        {
            Values = new List<TRegValue>();
            SubKeys = new List<TRegKey>();
            ParentKey = null;
            ItemType = NodeType.RegKey;
        }

        public TRegKey(string name)
            : this()
        {
            Name = name;
            // ID is the lower-cased name, so two names that differ only in case get the same ID; a
            // null name throws here.
            ID = Name.ToLower();
            ItemType = NodeType.RegKey;
        }

        public TRegKey(CommonRegistryTreeViewKey parserRegKey) : this()
        {
            Name = parserRegKey.Name;
            ID = Name.ToLower();
            // A parsed key that has subkeys is marked Changed and merged with the local registry,
            // while a key without subkeys is treated as newly added and overrides the local one.
            if (parserRegKey.RegistryKeys.Any())
            {
                State = State.Changed;
                AppvIsolationMode = AppVIsolationModeEnum.MergeLocal;
            }
            else
            {
                State = State.Added;
                AppvIsolationMode = AppVIsolationModeEnum.OverrideLocal;
            }

            var values = new List<TRegValue>();
            values.AddRange(parserRegKey.GetValues().Select(val => new TRegValue(val)));
            // Values go through AddValue, so duplicate names within one parsed key trigger the
            // shared Overwrite prompt, and each stored value gets this key as its ParentKey.
            values.ForEach(regVal => AddValue(regVal));

            // Subkeys are assigned directly rather than through AddKey, so no duplicate-name
            // merging happens among them.
            var subkeys = parserRegKey.RegistryKeys.Select(subKey => new TRegKey((CommonRegistryTreeViewKey)subKey)).ToList();
            SubKeys = new List<TRegKey>(subkeys);
            ParentKey = parserRegKey.ParentRegistryKey != null ? new TRegKey(parserRegKey.ParentRegistryKey) : null;
            ItemType = NodeType.RegKey;

            this.IncludeKey();
        }

        [XmlElement("value")]
        public List<TRegValue> Values { get; set; }

        [XmlElement("key")]
        public List<TRegKey> SubKeys { get; set; }

        [XmlAttribute("path")]
        public override string Name { get; set; }

        [XmlAttribute("AppvIsolationMode")]
        public AppVIsolationModeEnum AppvIsolationMode { get; set; }

        /// <summary>
        /// Counts included, non-removed values in this key and recursively in every subkey; the
        /// subkey's own inclusion is not checked, so included values under an excluded key still
        /// count.
        /// </summary>
        public uint IncludedRegistriesCount
        {
            get
            {
                uint result = 0;

                foreach (TRegValue regVal in this.Values)
                {
                    if (regVal.Included == IncExcl.Include && regVal.State != State.Removed)
                        result++;
                }

                foreach (var subkey in this.SubKeys)
                {
                    result = result + subkey.IncludedRegistriesCount;
                }

                return result;
            }
        }

        /// <summary>
        /// Counts every value in the whole subtree regardless of inclusion or state, using an
        /// explicit stack instead of recursion; for example, a key with 2 values and one subkey
        /// holding 3 values gives 5.
        /// </summary>
        public long CalculateTotalRegistryCount()
        {
            long totalRegistryCount = 0;

            Stack<TRegKey> regKeys = new Stack<TRegKey>();
            regKeys.Push(this);
            while (regKeys.Count > 0)
            {
                var regKey = regKeys.Pop();
                totalRegistryCount += regKey.Values.Count;

                foreach (var subKey in regKey.SubKeys)
                {
                    regKeys.Push(subKey);
                }
            }

            return totalRegistryCount;
        }

        /// <summary>
        /// Cached answer to the overwrite question; null means the user has not been asked since
        /// the last OverwriteReset.
        /// </summary>
        private static bool? overwrite;

        /// <summary>
        /// On the first read after a reset, shows a Yes/No dialog and caches the answer in the
        /// static field, so one answer applies to every later collision on any key until
        /// OverwriteReset runs.
        /// </summary>
        public static bool Overwrite
        {
            get
            {
                if (!overwrite.HasValue)
                {
                    var question = Messages.GetText("VALUESORKEYS_EXIST") + ".\n" +
                                   Messages.GetText("REPLACE_VALUES") + "?";
                    var title = Messages.GetText("COLLISION");
                    overwrite = ValvinexMessageBox.Show(title, question, ValvinexMessageBoxButtons.YesNo,
                                                            ValvinexMessageBoxImage.Question) == ValvinexMessageBoxResult.Yes;
                }
                return overwrite == true;
            }
        }

        [Obsolete("AB:But used")]
        [XmlIgnore]
        public bool IsVisibleIncl
        {
            get { return isVisibleIncl; }
            set
            {
                isVisibleIncl = value;
                // Turning visibility on also turns it on for the ancestors through
                // SetVisibleForParent; turning it off leaves the parents unchanged.
                if (value) SetVisibleForParent("Incl");
            }
        }

        [Obsolete]
        [XmlIgnore]
        public bool IsVisibleExcl
        {
            get { return isVisibleExcl; }
            set
            {
                isVisibleExcl = value;
                // Same upward propagation as IsVisibleIncl, applied to the exclude side.
                if (value) SetVisibleForParent("Excl");
            }
        }

        [XmlIgnore]
        public TRegKey ParentKey { get; set; }

        [XmlIgnore]
        public TRegKey Root
        {
            // Follows ParentKey links to the topmost key; a key without a parent is its own root.
            get { return this.ParentKey != null ? this.ParentKey.Root : this; }
        }

        public override string FullPath
        {
            // Joins ancestor names with backslashes; for example, a root named "HKEY_CURRENT_USER"
            // with a child "Software" gives "HKEY_CURRENT_USER\Software".
            get { return this.ParentKey == null ? this.Name : this.ParentKey.FullPath + @"\" + this.Name; }
        }

        private bool isVisibleIncl = true;
        private bool isVisibleExcl = true;

        public bool HasExcluded
        {
            get
            {
                // True if any value here is not included, or if any subkey at any depth is itself
                // excluded or holds an excluded value.
                if (this.Values.Any(v => !v.IsIncluded)) return true;
                foreach (TRegKey key in this.SubKeys)
                {
                    if (!key.IsIncluded) return true;
                    if (key.HasExcluded) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Captures the initial letters of each long hive name into l1 and l2, for example L and M
        /// for LOCAL_MACHINE, or U alone for USERS; ExplicitCapture keeps the unnamed outer group
        /// from capturing, so l1 and l2 become groups 1 and 2.
        /// </summary>
        static readonly Regex longKeyToShort = new Regex(@"^HKEY_((?<l1>L)OCAL_(?<l2>M)ACHINE|(?<l1>C)URRENT_(?<l2>U)SER|(?<l1>U)SERS|(?<l1>C)LASSES_(?<l2>R)OOT|(?<l1>C)URRENT_(?<l2>C)ONFIG)",
                                                         RegexOptions.Compiled | RegexOptions.ExplicitCapture |
                                                         RegexOptions.CultureInvariant);

        /// <summary>
        /// Clears the cached answer, so the next collision prompts the user again.
        /// </summary>
        public static void OverwriteReset()
        {
            overwrite = null;
        }

        public bool ContainsSubKey(string keyName)
        {
            foreach (TRegKey key in SubKeys)
            {
                if (key.Name.Equals(keyName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public bool ContainsValue(string valueName)
        {
            foreach (TRegValue val in Values)
            {
                if (val.Name.Equals(valueName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first subkey whose name matches regardless of case; key stays null when none
        /// matches.
        /// </summary>
        public bool TryGetSubKey(string keyName, out TRegKey key)
        {
            key = null;
            foreach (TRegKey k in SubKeys)
            {
                if (k.Name.Equals(keyName, StringComparison.InvariantCultureIgnoreCase))
                {
                    key = k;
                    return true;
                }
            }
            return false;
        }

        public TRegKey GetSubKeyOrDefault(string keyName)
        {
            foreach (TRegKey k in SubKeys)
            {
                if (k.Name.Equals(keyName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return k;
                }
            }
            return null;
        }

        public bool TryGetValue(string valueName, out TRegValue value)
        {
            value = null;
            foreach (TRegValue val in Values)
            {
                if (val.Name.Equals(valueName, StringComparison.InvariantCultureIgnoreCase))
                {
                    value = val;
                    return true;
                }
            }
            // A null or empty name stands for the default value, so the search is retried under
            // "@", the name .reg syntax uses for it.
            if (string.IsNullOrEmpty(valueName)) return TryGetValue("@", out value);
            return false;
        }

        public TRegValue GetValueOrDefault(string valueName)
        {
            foreach (TRegValue val in Values)
            {
                if (val.Name.Equals(valueName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return val;
                }
            }
            // Same default-value fallback as TryGetValue.
            if (string.IsNullOrEmpty(valueName)) return GetValueOrDefault("@");
            return null;
        }

        public string GetShortPath()
        {
            // Replaces a long hive prefix with HK plus the captured letters:
            // "HKEY_LOCAL_MACHINE\Software" becomes "HKLM\Software", and "HKEY_USERS\x" becomes
            // "HKU\x" because the second group is empty; short prefixes stay unchanged.
            return longKeyToShort.Replace(FullPath, "HK$1$2");
        }

        public void IncludeKey()
        {
            // включение родительских ключей рекурсивно
            for (var key = this; key != null; key = key.ParentKey)
            {
                key.Included = IncExcl.Include;
            }
        }

        /// <summary>
        /// Writes this key in .reg format, either to a new UTF-16 file that starts with the editor
        /// header or appended to ostream when one is given, and returns the writer so recursive
        /// calls and callers keep using the same stream.
        /// </summary>
        public StreamWriter Export(string targetfile, IncExcl included, StreamWriter ostream = null, bool checkAble = false)
        {
            StreamWriter sw;

            if (ostream == null)
            {
                sw = new StreamWriter(targetfile, false, Encoding.Unicode) { AutoFlush = true };
                sw.WriteLine("Windows Registry Editor Version 5.00");
                sw.WriteLine(";Registry file generated by MsiGenerator");
                sw.WriteLine(";©Tordadex Ukraine");
            }
            else
            {
                sw = ostream;
            }

            // In checkable mode an unchecked key writes only its checked values on the requested
            // side, and writes neither a removal marker nor its subkeys.
            if (checkAble && !IsChecked)
            {
                var checkedValues = this.Values.Where(val => val.Included == included && val.IsChecked);
                if (checkedValues.Any())
                {
                    sw.WriteLine();
                    sw.WriteLine(@"[" + FullPath + "]");
                    foreach (TRegValue val in checkedValues)
                    {
                        sw.WriteLine(val.RegEditString);
                    }
                }
                return sw;
            }

            // A removed key on the requested side is written as a "[-path]" deletion line, and its
            // values and subkeys are skipped.
            if (this.State == State.Removed && (Included == included))
            {
                sw.WriteLine("[-" + FullPath + "]");
            }
            else
            {
                var vals = this.Values.Where(val => val.Included == included);

                // The header is written when there are matching values, or for an Added or
                // Appended key even without values, so that an empty key is still written.
                if (new List<TRegValue>(vals).Count > 0 || this.State == State.Added || this.State == State.Appended)
                {
                    sw.WriteLine();
                    sw.WriteLine(@"[" + FullPath + "]");
                    foreach (TRegValue val in vals)
                    {
                        if (!checkAble || val.IsChecked)
                        {
                            sw.WriteLine(val.RegEditString);
                        }
                    }
                }
                // Recursion happens only outside checkable mode, and each included subkey writes
                // into the same writer.
                if (!checkAble)
                {
                    foreach (TRegKey subkey in SubKeys.Where(subkey => subkey.IsIncluded))
                    {
                        subkey.Export(targetfile, included, sw);
                    }
                }
            }

            return sw;
        }

        /// <summary>
        /// Cleans the text for XML and includes this key's chain, then merges by name regardless of
        /// case: on a collision the old value is replaced if Overwrite is true; otherwise the
        /// existing value is returned and the new one is dropped.
        /// </summary>
        public TRegValue AddValue(TRegValue value)
        {
            value.XmlValue = XmlFormatHelper.CleanInvalidXmlChars(value.Text);
            this.IncludeKey();
            foreach (TRegValue val in this.Values)
            {
                if (val.Name.ToLower() == value.Name.ToLower())
                {
                    if (Overwrite)
                    {
                        Values.Remove(val);
                        break;
                    }
                    else
                    {
                        return val;
                    }
                }
            }

            // Adding a value to a removed key revives it as Changed and marks every ancestor
            // Changed as well.
            if (this.State == State.Removed)
            {
                this.State = State.Changed;
                if (this.ParentKey != null)
                    this.SetChangeState(this.ParentKey);
            }
            value.ParentKey = this;
            Values.Add(value);
            return value;
        }

        /// <summary>
        /// Merges key into the subkeys: for an existing subkey with the same name, the incoming
        /// values and subkeys are merged into it recursively and it is returned; otherwise key
        /// itself is attached with this as its ParentKey.
        /// </summary>
        public TRegKey AddKey(TRegKey key)
        {
            this.IncludeKey();
            var added = false;
            foreach (TRegKey subkey in this.SubKeys)
            {
                if (subkey.Name.ToLower() == key.Name.ToLower())
                {
                    added = true;
                    // An incoming removal marks the existing subkey removed only when the user
                    // agreed to overwrite.
                    if (key.State == State.Removed && Overwrite)
                    {
                        subkey.State = State.Removed;
                    }
                    foreach (TRegValue value in key.Values)
                    {
                        subkey.AddValue(value);
                    }
                    foreach (TRegKey incomingSubkey in key.SubKeys)
                    {
                        subkey.AddKey(incomingSubkey);
                    }
                    return subkey;
                }
            }
            if (!added)
            {
                this.SubKeys.Add(key);
                key.ParentKey = this;
                return key;
            }
            return null;
        }

        /// <summary>
        /// Adds the values on the given include side in this subtree to the dictionary, which must
        /// already hold Total, Added, Removed and Changed entries or the increments throw; Appended
        /// counts as Changed, and other states count only toward Total.
        /// </summary>
        public void IncrementRegistryValuesInfo(ref Dictionary<State, uint> registryValuesInfo, IncExcl type)
        {
            foreach (TRegValue val in Values)
            {
                if (val.Included == type)
                {
                    registryValuesInfo[State.Total]++;
                    switch (val.State)
                    {
                        case State.Added:
                            registryValuesInfo[State.Added]++;
                            break;
                        case State.Removed:
                            registryValuesInfo[State.Removed]++;
                            break;
                        case State.Changed:
                        case State.Appended:
                            registryValuesInfo[State.Changed]++;
                            break;
                    }
                }
            }
            foreach (TRegKey regKey in SubKeys)
            {
                regKey.IncrementRegistryValuesInfo(ref registryValuesInfo, type);
            }
        }

        /// <summary>
        /// Returns descendants in pre-order; the condition filters which keys are added but not
        /// which are searched, so matches below a non-matching key are still found.
        /// </summary>
        public List<TRegKey> GetAllSubkeys(Func<TRegKey, bool> condition = null)
        {
            var subkeysList = new List<TRegKey>();
            foreach (var subkey  in SubKeys)
            {
                if (condition == null || condition(subkey))
                {
                    subkeysList.Add(subkey);
                }
                subkeysList.AddRange(subkey.GetAllSubkeys(condition));
            }
            return subkeysList;
        }

        /// <summary>
        /// Marks key and each of its ancestors as Changed.
        /// </summary>
        private void SetChangeState(TRegKey key)
        {
            key.State = State.Changed;
            if (key.ParentKey != null)
                this.SetChangeState(key.ParentKey);
        }

        /// <summary>
        /// Rebuilds the non-serialized ParentKey links for values and subkeys recursively. A
        /// missing isolation mode is filled from the state: Added gives OverrideLocal and any other
        /// state gives MergeLocal.
        /// </summary>
        public void PostDeserialized()
        {
            if (this.AppvIsolationMode == AppVIsolationModeEnum.NA)
                this.AppvIsolationMode = (this.State == State.Added) ? AppVIsolationModeEnum.OverrideLocal : AppVIsolationModeEnum.MergeLocal;
            foreach (TRegValue value in Values)
            {
                value.ParentKey = this;
            }
            foreach (TRegKey subkey in SubKeys)
            {
                subkey.ParentKey = this;
                subkey.PostDeserialized();
            }
        }

        /// <param name="actionType"> Incl, Excl </param>
        private void SetVisibleForParent(string actionType)
        {
            // Setting an ancestor through its property recurses from that ancestor too; the walk
            // stops at the first ancestor that is already visible.
            for (var key = ParentKey; key != null; key = key.ParentKey)
            {
                if (actionType.CompareTo("Incl") == 0)
                {
                    if (key.IsVisibleIncl) break;
                    key.IsVisibleIncl = true;
                }
                else
                {
                    if (key.IsVisibleExcl) break;
                    key.IsVisibleExcl = true;
                }
            }
        }

        /// <summary>
        /// Lazily yields root and every key below it, depth-first; subkeys are pushed in list
        /// order, so siblings come out last to first.
        /// </summary>
        public static IEnumerable<TRegKey> Descendants(TRegKey root)
        {
            var nodes = new Stack<TRegKey>(new[] { root });
            while (nodes.Any())
            {
                TRegKey node = nodes.Pop();
                yield return node;
                foreach (TRegKey n in node.SubKeys) nodes.Push(n);
            }
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
