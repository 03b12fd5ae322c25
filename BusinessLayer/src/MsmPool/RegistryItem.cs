/*
 * Models the pool's registry tree. Each RegistryKeyItem holds its subkeys and named values, and
 * each RegistryValueItem takes its path, key and root from the key that owns it. WriteXml writes a
 * key and everything below it as nested "key" and "value" elements. ReadXml rebuilds the same tree
 * from that form, recursing into child keys. Package codes travel as a semicolon-separated list of
 * GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BusinessLayer.MsmPool.Interfaces;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.MsmPool
{
    /// <summary>
    /// A registry key of the pool; FullPath is "HKLM\Software\Vendor" style, Key the part after the
    /// root.
    /// </summary>
    public class RegistryKeyItem : IRegistryKeyItem
    {
        public RegistryKeyItem(RegistryRoots root, string fullPath, IRegistryKeyItem parent)
        {
            RootKey = root;
            FullPath = fullPath;
            var separator = fullPath.IndexOf('\\');
            // Key is everything after the first backslash. "HKLM\Software\Vendor" gives
            // "Software\Vendor", and a bare root "HKLM" gives an empty string.
            Key = separator < 0 ? string.Empty : fullPath.Substring(separator + 1);
            Parrent = parent;
            Keys = new List<IRegistryKeyItem>();
            Values = new List<IRegistryValueItem>();
            Msms = new List<Guid>();
        }

        public string Id
        {
            // The last path segment: "Vendor" for "HKLM\Software\Vendor". For a bare root it is
            // the whole path, since LastIndexOf returns -1.
            get { return FullPath.Substring(FullPath.LastIndexOf('\\') + 1); }
        }

        public string Key { get; set; }

        public string FullPath { get; set; }

        public RegistryRoots RootKey { get; private set; }

        public IRegistryKeyItem Parrent { get; set; }

        public bool HasParrent
        {
            get { return Parrent != null; }
        }

        public List<IRegistryKeyItem> Keys { get; set; }

        public List<IRegistryValueItem> Values { get; set; }

        public bool IsMsmKey { get; set; }

        public List<Guid> Msms { get; set; }

        public IMsmPool Pool { get; set; }

        /// <summary>
        /// Writes the key with its values and subkeys as a "key" element.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("key");
            // The root is stored as the enum's number so ReadXml can cast it back.
            writer.WriteAttributeString("root", ((int)RootKey).ToString());
            writer.WriteAttributeString("path", FullPath);
            // GUIDs are joined with ";". An empty list writes an empty attribute, which ParseMsms
            // reads back as no codes.
            writer.WriteAttributeString("msms", string.Join(";", Msms));
            foreach (var value in Values)
            {
                writer.WriteStartElement("value");
                writer.WriteAttributeString("name", value.Name);
                writer.WriteAttributeString("msms", string.Join(";", value.Msms));
                // Written as element content, so the writer escapes it and
                // ReadElementContentAsString returns it as it was.
                writer.WriteString(value.Value);
                writer.WriteEndElement();
            }
            foreach (var key in Keys)
            {
                key.WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads what WriteXml wrote; the reader stands on the "key" element.
        /// </summary>
        public void ReadXml(XmlReader reader, IMsmPool pool)
        {
            Pool = pool;
            // Only path and msms are read from this element; RootKey keeps the value given to the
            // constructor.
            FullPath = reader.GetAttribute("path") ?? FullPath;
            Msms = ParseMsms(reader.GetAttribute("msms"));
            // An empty element has no children and no end tag, so one Read moves past it.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();
            // Loops until this key's end tag. Each branch moves the reader forward, and values and
            // child keys consume their whole element.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "value")
                {
                    var value = new RegistryValueItem(this) { Name = reader.GetAttribute("name"), Msms = ParseMsms(reader.GetAttribute("msms")), Pool = pool };
                    value.Value = reader.ReadElementContentAsString();
                    Values.Add(value);
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "key")
                {
                    // int.Parse throws when the "root" attribute is missing or is not a number.
                    var key = new RegistryKeyItem((RegistryRoots)int.Parse(reader.GetAttribute("root")), reader.GetAttribute("path"), this);
                    key.ReadXml(reader, pool);
                    Keys.Add(key);
                }
                else
                {
                    // Any other node is stepped over one node at a time.
                    reader.Read();
                }
            }
            // Consumes this key's end tag so the caller's loop resumes at the next sibling.
            reader.ReadEndElement();
        }

        private static List<Guid> ParseMsms(string msms)
        {
            // Empty parts are dropped, so null or "" yields an empty list. A part that is not a
            // GUID makes Guid.Parse throw a FormatException.
            return (msms ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
        }

        /// <summary>
        /// Used by MsmPool to name key paths. Roots not listed here, local machine among them, map
        /// to "HKLM".
        /// </summary>
        internal static string RootName(RegistryRoots root)
        {
            switch (root)
            {
                case RegistryRoots.msidbRegistryRootClassesRoot: return "HKCR";
                case RegistryRoots.msidbRegistryRootCurrentUser: return "HKCU";
                case RegistryRoots.msidbRegistryRootUsers: return "HKU";
                default: return "HKLM";
            }
        }
    }

    /// <summary>
    /// A named value under a pool key; its FullPath is the key's path.
    /// </summary>
    public class RegistryValueItem : IRegistryValueItem
    {
        public RegistryValueItem(IRegistryKeyItem parent)
        {
            Parrent = parent;
            Msms = new List<Guid>();
        }

        public string Name { get; set; }

        public string Value { get; set; }

        public string Key
        {
            get { return Parrent.Key; }
            // The setter ignores its value; key and path always follow the parent key.
            set { }
        }

        public string FullPath
        {
            get { return Parrent.FullPath; }
            set { }
        }

        public RegistryRoots RootKey
        {
            get { return Parrent.RootKey; }
        }

        public IRegistryKeyItem Parrent { get; set; }

        public bool HasParrent
        {
            get { return Parrent != null; }
        }

        public List<Guid> Msms { get; set; }

        public IMsmPool Pool { get; set; }
    }
}
