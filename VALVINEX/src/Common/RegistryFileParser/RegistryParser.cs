/*
 * Reads a .reg text file line by line into trees of key and value nodes, then flattens them into
 * RegistryEntry records. ParseRegFile reads the header to set the format version, starts a new
 * chain of nodes at each bracketed key line and attaches value lines to the current key. It merges
 * each finished chain into RootKeys by root name, ignoring case. After the last line,
 * FillRegistryEnriesList walks all keys to build RegistryEntriesList. Nothing clears these lists,
 * so a second parse adds to the results of the first.
 */
using VALVINEX.Common.RegFileParser.Exceptions;
using VALVINEX.Common.RegFileParser.RegistryNodes;
using VALVINEX.Common.RegistryFileParser.RegestryNodes;
using VALVINEX.Common.RegistryFileParser.RegestryNodes.RegistryValueTypeActivator;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VALVINEX.Common.RegistryFileParser
{
#pragma warning disable S101 // Types should be named in camel case
    [Obsolete("BaseRegistryFileParser must be used instead")]
    public class RegistryParser
#pragma warning restore S101 // Types should be named in camel case
    {
        #region Private consts
        /// <summary>
        /// Regular expression for registry value recognition.
        /// </summary>
        private static readonly Regex rxValue = new Regex(@"^(?<name>"".+""|@)=((?<type>dword|hex(|\([\da-f]+\))):)?(?<value>.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Header lines are compared exactly, so extra spaces or different letter case cause the
        /// file to be rejected.
        /// </summary>
        private const string RegistryEditorVersion4 = "REGEDIT4";

        private const string RegistryEditorVersion5 = "Windows Registry Editor Version 5.00";
        #endregion

        /// <summary>
        /// Called with "Parsing key &lt;name&gt;..." each time a new key line closes the previous
        /// key; it is not called for the file's last key.
        /// </summary>
        public Action<string> UpdateProgressBarMessage;

        /// <summary>
        /// Constructor
        /// </summary>
        public RegistryParser()
        {
            // The three lists start empty, and this class only ever appends to them.
            this.RootKeys = new List<RegistryKeyNode>();
            this.RegistryEntriesList = new List<RegistryEntry>();
            this.ErrorList = new List<string>();
        }

        /// <summary>
        /// Gets list with errors.
        /// </summary>
        public List<string> ErrorList { get; private set; }

        /// <summary>
        /// Gets compiled regular expression for registry value recognition.
        /// </summary>
        public static Regex RxValue => rxValue;

        /// <summary>
        /// Gets list of all keys in registry file.
        /// </summary>
        public List<RegistryKeyNode> RootKeys { get; private set; }

        /// <summary>
        /// Gets list of all registry entries in registry file.
        /// </summary>
        public List<RegistryEntry> RegistryEntriesList { get; private set; }

        /// <summary>
        /// Gets all keys of registry file.
        /// </summary>
        /// <param name="condition">delegate to determin whether to return specific key or not; <c>null</c> to remove all conditions</param>
        /// <returns>all keys that meet specified conditions</returns>
        public ReadOnlyCollection<RegistryKeyNode> GetAllKeys(Func<RegistryKeyNode, bool> condition = null)
        {
            // Builds a pre-order list of each root that passes the condition, followed by what
            // GetAllSubkeys returns for the same condition. GetAllSubkeys is called for every
            // root, whether or not the root itself passed.
            List<RegistryKeyNode> keys = new List<RegistryKeyNode>();
            foreach (RegistryKeyNode root in this.RootKeys)
            {
                if (condition == null || condition(root))
                {
                    keys.Add(root);
                }

                keys.AddRange(root.GetAllSubkeys(condition));
            }

            return keys.AsReadOnly();
        }

        /// <summary>
        /// Gets all entries of registry file.
        /// </summary>
        /// <returns>returns a readonly collection of all entries</returns>
        public ReadOnlyCollection<RegistryEntry> GetRegistryEntriesList()
        {
            // Returns an empty collection instead of null, so callers can enumerate the result
            // without a check.
            if (this.RegistryEntriesList == null)
            {
                return new ReadOnlyCollection<RegistryEntry>(new List<RegistryEntry>());
            }

            return this.RegistryEntriesList.AsReadOnly();
        }

        /// <summary>
        /// Gets all values of registry file.
        /// </summary>
        /// <returns>list of all values</returns>
        public ReadOnlyCollection<RegistryValueNode> GetValues()
        {
            if (this.RootKeys == null)
            {
                return new ReadOnlyCollection<RegistryValueNode>(new List<RegistryValueNode>());
            }

            // Values come depth-first: each key's own values, then those of its subkeys in order.
            return this.GetValues(this.RootKeys).AsReadOnly();
        }

        /// <summary>
        /// Parses specified registry file (UNICODE).
        /// </summary>
        /// <param name="path">path to registry file; must not be <c>null</c></param>
        /// <exception cref="RegistryFileNotFoundException"/>
        /// <exception cref="RegistryFileNotParsedException">specified regisrty file can nor be parsed.</exception>
        /// <exception cref="WrongRegistryEditorVersionException"/>
        public void ParseRegFile(string path)
        {
            // A bad path, a missing file and a wrong header are all thrown before the try block,
            // so none of them is wrapped in RegistryFileNotParsedException.
            if (string.IsNullOrEmpty(path))
            {
                throw new NullReferenceException("The file path is null or empty.");
            }

            if (!File.Exists(path))
            {
                throw new RegistryFileNotFoundException($"Registry file \"{path}\" has not been found.");
            }

            // Only the last part of this split, the file name, is used, and only in error
            // messages.
            var fileNameParts = path.Split('\\');
            RegistryKeyNode key = null;
            Regex keyPathRegEx = new Regex(@"^\[(?<path>.+)\]$", RegexOptions.Compiled);
            // rxValueHeader matches a whole continuation line of hex pairs ending in a backslash,
            // such as "0a,1b,\". rxValueHeaderTrimed matches that same tail anywhere in a line,
            // which marks a value line that continues on the next line.
            Regex rxValueHeader = new Regex(@"^([\da-f]{2},)+\\$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Regex rxValueHeaderTrimed = new Regex(@"([\da-f]{2},)+\\$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // The reader takes its encoding from a byte order mark when one is present, so UTF-16
            // files are read as text.
            TextReader reader = new StreamReader(path, true);
            int regVersion = 0;
            // The first line sets the format version given to each value; any line other than the
            // two known headers closes the reader and throws.
            switch (reader.ReadLine())
            {
                case RegistryEditorVersion4:
                    regVersion = 4;
                    break;
                case RegistryEditorVersion5:
                    regVersion = 5;
                    break;
                default:
                    reader.Dispose();
                    throw new WrongRegistryEditorVersionException("Header of registry file is incorrect.");
            }

            try
            {
                int linecounter = 1;
                string line;

                do
                {
                    linecounter++;
                    line = reader.ReadLine();
                    if (line != null)
                    {
                        line = line.Trim();
                        // A key line closes the previous key: that key's whole tree, from its
                        // root, is merged into RootKeys before the new key starts.
                        if (keyPathRegEx.IsMatch(line))
                        {
                            if (key != null)
                            {
                                AddKey(key.Root);
                                UpdateProgressBarMessage?.Invoke($"Parsing key {key.Name}...");
                            }
                            string keypath = keyPathRegEx.Match(line).Groups["path"].Value;
                            // A leading '-' marks the key for removal, so [-HKEY_X\A\B] sets
                            // IsRemove on B, the last node of the new chain; the regex makes sure
                            // the path has at least one character.
                            if (keypath[0] == '-')
                            {
                                keypath = keypath.Remove(0, 1);
                                key = GetKeyFromPath(keypath);
                                key.IsRemove = true;
                            }
                            else
                            {
                                key = GetKeyFromPath(keypath);
                            }
                        }
                        else if (RxValue.IsMatch(line))
                        {
                            // Joins a value split over lines that end in a backslash:
                            // "v"=hex:01,02,\ then 03,04,\ then 05 gives "v"=hex:01,02,03,04,05.
                            // The loop stops after the first appended line that does not itself
                            // continue, or at end of file.
                            if (rxValueHeaderTrimed.IsMatch(line))
                            {
                                string trimmedStr = null;
                                do
                                {
                                    line = line.TrimEnd('\\');
                                    string trimLine = reader.ReadLine();
                                    trimmedStr = trimLine?.Trim();

                                    line += trimmedStr;
                                }
                                while (trimmedStr != null && rxValueHeader.IsMatch(trimmedStr));
                            }

                            // Value lines that come before any key line are dropped.
                            if (key != null)
                            {
                                RegistryValueNode regValue = new RegistryValueNode(line, regVersion, new StandartRegistryValueChecker());
                                regValue.InitializeRegValue();
                                key.AddValue(regValue);
                            }
                        }
                        else if (!string.IsNullOrEmpty(line))
                        {
                            this.ErrorList.Add($"{fileNameParts[fileNameParts.Count() - 1]} - Error on line: {linecounter}");
                        }
                    }
                    else
                    {
                        // End of file: the last key's tree is merged here, because no later key
                        // line will merge it.
                        if (key != null)
                        {
                            AddKey(key.Root);
                        }
                    }
                }
                while (line != null);

                this.FillRegistryEnriesList();
            }
            catch (Exception ex)
            {
                // Any failure inside the loop, including one raised while building a value, is
                // wrapped with the file path, and the original is kept as InnerException.
                throw new RegistryFileNotParsedException($"Registry file \"{path}\" could not be parsed.", ex);
            }
            finally
            {
                reader.Dispose();
            }
        }

        /// <summary>
        /// For each key, adds one key entry if it has no subkeys and no values, one key entry if it
        /// is marked for removal, and otherwise one entry for each of its values.
        /// </summary>
        private void FillRegistryEnriesList()
        {
            foreach (var item in this.GetAllKeys())
            {
                // A key with no subkeys and no values still becomes an entry, with null name and
                // value and the default data type.
                if (item.SubKeys.Count == 0 && item.Values.Count == 0)
                {
                    RegistryEntry registryEntry = new RegistryEntry(item.FullPath, item.IsRemove, NodeType.RegKey, null, null, default(RegistryDataType));

                    this.RegistryEntriesList.Add(registryEntry);
                }

                // A removed key gets a single key entry and its values are skipped. The lookup
                // compares Key with case and keeps an empty removed key, already added just above,
                // from being added a second time.
                if (item.IsRemove && this.RegistryEntriesList.FirstOrDefault(x => x.Key == item.FullPath) == null)
                {
                    RegistryEntry registryEntry = new RegistryEntry(item.FullPath, item.IsRemove, NodeType.RegKey, null, null, default(RegistryDataType));

                    this.RegistryEntriesList.Add(registryEntry);
                }
                else
                {
                    foreach (var regvalue in item.Values)
                    {
                        RegistryEntry registryEntry;
                        // A value whose text is a single space is stored with an empty string.
                        if (regvalue.Text.Equals(" "))
                        {
                            registryEntry = new RegistryEntry(regvalue.ParentKey.FullPath, regvalue.IsRemove, NodeType.RegValue, regvalue.Name, string.Empty, regvalue.RegType);
                        }
                        else
                        {
                            registryEntry = new RegistryEntry(regvalue.ParentKey.FullPath, regvalue.IsRemove, NodeType.RegValue, regvalue.Name, regvalue.Text, regvalue.RegType);
                        }

                        this.RegistryEntriesList.Add(registryEntry);
                    }
                }
            }
        }

        /// <summary>
        /// If a root with the same name, ignoring case, already exists, the last such root receives
        /// the chain's subkeys and values through its own AddKey and AddValue; otherwise the chain
        /// becomes a new root. For example, [HKEY_X\A] followed by [hkey_x\B] leaves one root to
        /// which both A and B are added.
        /// </summary>
        private void AddKey(RegistryKeyNode rootKey)
        {
            RegistryKeyNode existingKey = null;
            foreach (RegistryKeyNode item in this.RootKeys)
            {
                if (item.Name.ToLower() == rootKey.Name.ToLower())
                {
                    existingKey = item;
                }
            }

            if (existingKey == null)
            {
                this.RootKeys.Add(rootKey);
            }
            else
            {
                foreach (RegistryKeyNode key in rootKey.SubKeys)
                {
                    existingKey.AddKey(key);
                }

                foreach (RegistryValueNode value in rootKey.Values)
                {
                    existingKey.AddValue(value);
                }
            }
        }

        /// <summary>
        /// Gets key from its path.
        /// </summary>
        /// <param name="keypath">path to key; must not be <c>null</c></param>
        /// <returns>registry key</returns>
        private RegistryKeyNode GetKeyFromPath(string keypath)
        {
            // Splits on backslashes, skipping empty parts, and builds a chain of new nodes from
            // the root down, continuing from the node each AddKey call returns. The last node is
            // returned, so HKEY_X\A\B gives B, and a path made only of backslashes gives null.
            RegistryKeyNode key = null;
            var keys = keypath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string keyname in keys)
            {
                key = key == null ? new RegistryKeyNode(keyname) : key.AddKey(new RegistryKeyNode(keyname));
            }

            return key;
        }

        /// <summary>
        /// Gets all values of specified keys.
        /// </summary>
        /// <param name="keys">list of keys; must not be <c>null</c></param>
        /// <returns>list of values of specified keys</returns>
        private List<RegistryValueNode> GetValues(List<RegistryKeyNode> keys)
        {
            List<RegistryValueNode> values = new List<RegistryValueNode>();

            foreach (RegistryKeyNode key in keys)
            {
                values.AddRange(key.Values);
                values.AddRange(this.GetValues(key.SubKeys));
            }

            return values;
        }
    }
}
