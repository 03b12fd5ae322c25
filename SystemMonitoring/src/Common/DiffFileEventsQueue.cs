/*
 * Collects file-system and registry change events into one net-change record and writes it as an
 * XML diff file. The queue hands each event to ApplyTo on its DiffFileData, whose FileChanged,
 * KeyChanged and ValueChanged calls fold repeated changes to one path through Merge under a single
 * lock. Save then walks the three case-insensitive maps in path order and builds nested dir and
 * key elements with Child. For changed ini files it also copies the saved originals into a
 * txt_files folder beside the output. Clear empties both the base queue and the collected data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// The queue of the system monitor: its events build DF, which Save writes as a diff file.
    /// </summary>
    public class DiffFileEventsQueue : MonitoringEventsQueue
    {
        /// <summary>
        /// Every processed event writes to this one data object, and DF exposes it, so changes made
        /// through DF also appear in the saved file.
        /// </summary>
        private readonly DiffFileData _df = new DiffFileData();

        public DiffFileData DF
        {
            get { return _df; }
        }

        protected override void ProcessEvent(MonitoringEvent evt)
        {
            evt.ApplyTo(_df);
        }

        public override void Save(string fileName)
        {
            // A null name skips writing and leaves the collected data as it is.
            if (fileName != null)
            {
                _df.Save(fileName);
            }
        }

        public override void Clear()
        {
            // Both the base queue and the collected data are emptied, so a later Save starts from
            // no changes.
            base.Clear();
            _df.Clear();
        }
    }

    /// <summary>
    /// The "si" states of the diff file format
    /// </summary>
    public enum ChangeState
    {
        Unchanged = 0,
        Removed = 1,
        Added = 2,
        Changed = 3
    }

    /// <summary>
    /// The net changes of the files and the registry seen during monitoring, written in the diff
    /// file format (localdrives: dir/file, registry: key/value; each with path or name, id, si).
    /// </summary>
    public class DiffFileData
    {
        /// <summary>
        /// Holds one recorded change. Type and Data are set only for registry values, and
        /// IsDirectory and CopyName only for files.
        /// </summary>
        private class Item
        {
            public string Path;
            public ChangeState State;
            public bool IsDirectory;
            public uint Type;
            public byte[] Data;
            public string CopyName;
        }

        /// <summary>
        /// One lock guards all three maps, because Merge may delete entries from any of them while
        /// folding a change into another.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Paths compare case-insensitively, so C:\A and c:\a fold into one entry.
        /// </summary>
        private readonly Dictionary<string, Item> _files = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Item> _keys = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        // Key path and value name joined by '\n'
        private readonly Dictionary<string, Item> _values = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Folder where the originals of changed ini files are kept during monitoring</summary>
        public string IniFilesPath { get; set; }

        /// <summary>
        /// Extensions are given without a leading dot, e.g. "ini"; empty entries are ignored when
        /// matching.
        /// </summary>
        public List<string> IniFilesExts { get; set; }

        public void FileChanged(string path, ChangeState state, bool isDirectory, string copyName)
        {
            lock (_lock)
            {
                Item item = Merge(_files, path, state);
                if (item != null)
                {
                    item.IsDirectory = isDirectory;
                    // The first copy name given for a path is kept, and later ones never replace
                    // it.
                    item.CopyName = item.CopyName ?? copyName;
                }
            }
        }

        public void KeyChanged(string keyPath, ChangeState state)
        {
            lock (_lock)
            {
                Merge(_keys, keyPath, state);
            }
        }

        public void ValueChanged(string keyPath, string valueName, ChangeState state, uint type, byte[] data)
        {
            lock (_lock)
            {
                // A value is stored under "key\nname", e.g. "Software\App\nPath", so removing an
                // added key also finds its values by the "\n" prefix.
                Item item = Merge(_values, keyPath + "\n" + valueName, state);
                // A removal keeps the type and data of the last earlier change, and ValueElement
                // does not write them.
                if (item != null && state != ChangeState.Removed)
                {
                    item.Type = type;
                    item.Data = data;
                }
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _files.Clear();
                _keys.Clear();
                _values.Clear();
            }
        }

        /// <summary>
        /// Folds a change into the one recorded: added then removed leaves nothing (nor anything
        /// added under it), removed then added is a change, an added item stays added when changed.
        /// </summary>
        private Item Merge(Dictionary<string, Item> items, string path, ChangeState state)
        {
            Item item;
            // A path seen for the first time takes the incoming state as is.
            if (!items.TryGetValue(path, out item))
            {
                item = new Item { Path = path, State = state };
                items[path] = item;
                return item;
            }
            // Something added and then removed within the session leaves no trace. For example,
            // adding C:\t and then C:\t\x.txt, then removing C:\t, drops both entries.
            if (item.State == ChangeState.Added && state == ChangeState.Removed)
            {
                items.Remove(path);
                // All three maps are searched, because the values of a removed key live in _values
                // and not in _keys.
                foreach (var dict in new[] { _files, _keys, _values })
                {
                    foreach (var under in dict.Keys.Where(p => p.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)
                        || p.StartsWith(path + "\n", StringComparison.OrdinalIgnoreCase)).ToList())
                    {
                        dict.Remove(under);
                    }
                }
                return null;
            }
            // Any later event turns a removed item into Changed.
            if (item.State == ChangeState.Removed)
            {
                item.State = ChangeState.Changed;
            }
            else if (item.State == ChangeState.Changed)
            {
                // A changed item stays Changed unless it is removed. An added item keeps Added for
                // any event other than a removal.
                item.State = state == ChangeState.Removed ? ChangeState.Removed : ChangeState.Changed;
            }
            return item;
        }

        /// <summary>
        /// Writes the diff file; the originals of changed ini files go to "txt_files" beside it
        /// (cp1 names them there).
        /// </summary>
        public void Save(string fileName)
        {
            // The output folder is created first, so both the diff file and txt_files can be
            // written.
            string dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            Directory.CreateDirectory(dir);
            var drives = new XElement("localdrives");
            var registry = new XElement("registry");
            lock (_lock)
            {
                // Ordering by path puts a folder before its contents, and Child reuses elements by
                // id, so each folder appears once.
                foreach (Item item in _files.Values.OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase))
                {
                    // C:\a\b.txt splits into C:, a and b.txt. The drive becomes dir path "C:\", a
                    // becomes a nested dir, and b.txt becomes a file element under it.
                    string[] parts = item.Path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    XElement parent = Child(drives, "dir", "path", parts[0] + "\\");
                    for (int i = 1; i < parts.Length - 1; i++)
                    {
                        parent = Child(parent, "dir", "path", parts[i]);
                    }
                    if (item.IsDirectory)
                    {
                        // A directory entry sets si on its dir element, which Child may already
                        // have created with si 0 for a path below it.
                        Child(parent, "dir", "path", parts[parts.Length - 1]).SetAttributeValue("si", (int)item.State);
                    }
                    else
                    {
                        parent.Add(FileElement(item, parts[parts.Length - 1], dir));
                    }
                }
                foreach (Item item in _keys.Values.OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase))
                {
                    KeyElement(registry, item.Path).SetAttributeValue("si", (int)item.State);
                }
                foreach (Item item in _values.Values.OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase))
                {
                    // Splitting on '\n' restores the key path and the value name; an empty name
                    // stands for the key's default value.
                    string[] keyAndName = item.Path.Split('\n');
                    KeyElement(registry, keyAndName[0]).Add(ValueElement(item, keyAndName[1]));
                }
            }
            new XDocument(new XElement("diffFile", drives, registry)).Save(fileName);
        }

        private XElement FileElement(Item item, string name, string dir)
        {
            // id is the lowercased name, and cp holds the full path of the file.
            var file = new XElement("file", new XAttribute("name", name), new XAttribute("id", name.ToLower()),
                new XAttribute("si", (int)item.State), new XAttribute("cp", item.Path));
            // Size and last write time are read from disk when Save runs, not when the change
            // happened.
            if (item.State != ChangeState.Removed && File.Exists(item.Path))
            {
                var info = new FileInfo(item.Path);
                // md is the write time as seconds, minutes, hours, day, month and year, with no
                // separators.
                file.Add(new XAttribute("size", info.Length), new XAttribute("md", info.LastWriteTime.ToString("ssmmhhddMMyyyy", CultureInfo.InvariantCulture)));
            }
            string original = item.CopyName == null || IniFilesPath == null ? null : Path.Combine(IniFilesPath, item.CopyName);
            // For example, with extensions ini and cfg, setup.INI matches by its ".ini" ending.
            // Empty extensions are skipped, so a bare trailing "." never matches.
            bool isIni = IniFilesExts != null && IniFilesExts.Any(ext => ext.Length > 0 && name.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase));
            // File.Exists returns false for null, so without a copy name or an ini folder no
            // original is attached.
            if (item.State == ChangeState.Changed && isIni && File.Exists(original))
            {
                string txtFiles = Path.Combine(dir, "txt_files");
                Directory.CreateDirectory(txtFiles);
                File.Copy(original, Path.Combine(txtFiles, item.CopyName), true);
                // cp1 names the copied original, and size1 is its length.
                file.Add(new XAttribute("cp1", item.CopyName), new XAttribute("size1", new FileInfo(original).Length));
            }
            return file;
        }

        private static XElement ValueElement(Item item, string name)
        {
            // The default value, which has an empty name, is written as "@".
            var value = new XElement("value", new XAttribute("name", name.Length == 0 ? "@" : name), new XAttribute("id", name.ToLower()),
                new XAttribute("si", (int)item.State));
            // A removed value carries only name, id and si.
            if (item.State == ChangeState.Removed)
            {
                return value;
            }
            value.SetAttributeValue("type", item.Type);
            // Missing data is treated as zero bytes, which gives empty text or an empty Base64
            // string.
            byte[] data = item.Data ?? new byte[0];
            string text;
            bool encoded = false;
            switch (item.Type)
            {
                case 1:
                case 2:
                    text = Encoding.Unicode.GetString(data).TrimEnd('\0');
                    break;
                case 7:
                    // The data is split on nulls into strings joined by "[~]", and each bracket is
                    // wrapped as "[\" + bracket + "]". For example, "a[b\0c\0\0" becomes
                    // "a[\[]b[~]c".
                    text = string.Join("[~]", Encoding.Unicode.GetString(data).TrimEnd('\0').Split('\0')
                        .Select(s => Regex.Replace(s, @"(?<bracket>[\[\]])", @"[\${bracket}]")));
                    break;
                // Integer types with too few bytes fall through to default and are written as
                // Base64 with enc 1.
                case 4 when data.Length >= 4:
                    text = BitConverter.ToInt32(data, 0).ToString(CultureInfo.InvariantCulture);
                    break;
                case 11 when data.Length >= 8:
                    text = BitConverter.ToInt64(data, 0).ToString(CultureInfo.InvariantCulture);
                    break;
                default:
                    text = Convert.ToBase64String(data);
                    encoded = true;
                    break;
            }
            // Text with control characters is kept as Base64 of its UTF-16 bytes
            if (!encoded && text.Any(char.IsControl))
            {
                text = Convert.ToBase64String(Encoding.Unicode.GetBytes(text));
                encoded = true;
            }
            // Empty text leaves the element with no content.
            if (text.Length > 0)
            {
                value.Value = text;
            }
            if (encoded)
            {
                value.Add(new XAttribute("enc", 1));
            }
            return value;
        }

        private static XElement KeyElement(XElement registry, string keyPath)
        {
            // Each part of the key path becomes a nested key element under registry. For example,
            // HKLM\Software gives key HKLM holding key Software.
            XElement key = registry;
            foreach (string part in keyPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                key = Child(key, "key", "path", part);
            }
            return key;
        }

        /// <summary>The child element of that id, made unchanged (si 0) when missing</summary>
        private static XElement Child(XElement parent, string elementName, string attributeName, string name)
        {
            // Matching on the lowercased id makes parts that differ only by case share one
            // element, which keeps the spelling of the first.
            string id = name.ToLower();
            XElement child = parent.Elements(elementName).FirstOrDefault(e => (string)e.Attribute("id") == id);
            if (child == null)
            {
                child = new XElement(elementName, new XAttribute(attributeName, name), new XAttribute("id", id), new XAttribute("si", (int)ChangeState.Unchanged));
                parent.Add(child);
            }
            return child;
        }
    }
}
