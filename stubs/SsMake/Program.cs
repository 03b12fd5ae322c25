// Plain stand-in for the external snapshot program of the snapshot capture (a host program that can't be had here):
//   SsMake snapshot "<snapshot file>" <copy 0|1> [-x "<folder>"]... "<root>"...   writes the snapshot file: the folders
//       (dir/file with size, write time and type: ini, lnk or file) and registry roots (key/value) given, without the
//       folders after -x and the ones it can't read; with copy 1 the .ini files are copied into txt_files beside the snapshot file
//   SsMake compare "<snapshot file 1>" "<snapshot file 2>" "<diff file>"   compares the two snapshots and writes the
//       changes (si: 1 removed, 2 added, 3 changed; unchanged parents 0; cp1 the copy of a changed file's original)
// Exit code 0 when done, 1 on an error, 2 on bad arguments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace SsMake
{
    internal static class Program
    {
        private static readonly HashSet<string> excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static int Main(string[] args)
        {
            try
            {
                if (args.Length >= 3 && args[0] == "snapshot")
                {
                    Snapshot(args[1], args[2] == "1", args.Skip(3).ToArray());
                    return 0;
                }
                if (args.Length == 4 && args[0] == "compare")
                {
                    var before = XDocument.Load(args[1]).Root;
                    var after = XDocument.Load(args[2]).Root;
                    var diff = new XElement("diff", Diff(before.Element("localdrives"), after.Element("localdrives")) ?? new XElement("localdrives"),
                        Diff(before.Element("registry"), after.Element("registry")) ?? new XElement("registry"));
                    new XDocument(diff).Save(args[3]);
                    return 0;
                }
                Console.Error.WriteLine("usage: SsMake snapshot <snapshot file> <copy> <root>... | compare <snapshot file 1> <snapshot file 2> <diff file>");
                return 2;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        private static void Snapshot(string file, bool copy, string[] roots)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(dir);
            var drives = new XElement("localdrives");
            var registry = new XElement("registry");
            int first = 0;
            for (; first + 1 < roots.Length && roots[first] == "-x"; first += 2)
                excluded.Add(Normal(roots[first + 1]));
            foreach (string root in roots.Skip(first))
            {
                if (root.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase))
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(Hive(root), RegistryView.Default))
                        registry.Add(Key(key, key.Name));
                }
                else if (Directory.Exists(root))
                {
                    drives.Add(Dir(new DirectoryInfo(root), root, copy ? Path.Combine(dir, "txt_files") : null));
                }
            }
            new XDocument(new XElement("snapshot", drives, registry)).Save(file);
        }

        private static RegistryHive Hive(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "HKEY_CURRENT_USER": return RegistryHive.CurrentUser;
                case "HKEY_USERS": return RegistryHive.Users;
                case "HKEY_CLASSES_ROOT": return RegistryHive.ClassesRoot;
                default: return RegistryHive.LocalMachine;
            }
        }

        private static XElement Dir(DirectoryInfo dir, string name, string copies)
        {
            var element = new XElement("dir", new XAttribute("path", name), new XAttribute("id", name.ToLowerInvariant()));
            foreach (FileInfo file in dir.GetFiles())
            {
                var fileElement = new XElement("file", new XAttribute("name", file.Name), new XAttribute("id", file.Name.ToLowerInvariant()),
                    new XAttribute("cp", file.FullName), new XAttribute("size", file.Length), new XAttribute("type", Type(file.Extension)),
                    new XAttribute("md", file.LastWriteTime.ToString("ssmmhhddMMyyyy", System.Globalization.CultureInfo.InvariantCulture)));
                if (copies != null && file.Extension.Equals(".ini", StringComparison.OrdinalIgnoreCase))
                {
                    string copyName = Guid.NewGuid().ToString();
                    Directory.CreateDirectory(copies);
                    file.CopyTo(Path.Combine(copies, copyName), true);
                    fileElement.Add(new XAttribute("copy", copyName));
                }
                element.Add(fileElement);
            }
            foreach (DirectoryInfo sub in dir.GetDirectories().Where(sub => !excluded.Contains(Normal(sub.FullName))))
            {
                try
                {
                    element.Add(Dir(sub, sub.Name, copies));
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return element;
        }

        private static string Normal(string folder)
        {
            return Path.GetFullPath(folder).TrimEnd('\\', '/');
        }

        /// <summary>The file type of the diff: ini and lnk by extension (the stand-in knows no other lists), else file</summary>
        private static string Type(string extension)
        {
            extension = extension.ToLowerInvariant();
            return extension == ".ini" || extension == ".lnk" ? extension.Substring(1) : "file";
        }

        private static XElement Key(RegistryKey key, string name)
        {
            var element = new XElement("key", new XAttribute("path", name), new XAttribute("id", name.ToLowerInvariant()));
            foreach (string valueName in key.GetValueNames())
            {
                object data = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind kind = key.GetValueKind(valueName);
                string text = data is byte[] bytes ? Convert.ToBase64String(bytes)
                    : data is string[] strings ? string.Join("[~]", strings.Select(s => Regex.Replace(s, @"(?<bracket>[\[\]])", @"[\${bracket}]"))) : Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture);
                var value = new XElement("value", new XAttribute("name", valueName.Length == 0 ? "@" : valueName), new XAttribute("id", valueName.ToLowerInvariant()),
                    new XAttribute("type", (int)kind));
                if (text.Any(char.IsControl) || kind == RegistryValueKind.Binary)
                {
                    value.Add(new XAttribute("enc", 1));
                    text = kind == RegistryValueKind.Binary ? text : Convert.ToBase64String(Encoding.Unicode.GetBytes(text));
                }
                value.Value = text;
                element.Add(value);
            }
            foreach (string subName in key.GetSubKeyNames())
            {
                try
                {
                    using (RegistryKey sub = key.OpenSubKey(subName))
                    {
                        if (sub != null)
                            element.Add(Key(sub, subName));
                    }
                }
                catch (System.Security.SecurityException)
                {
                }
            }
            return element;
        }

        /// <summary>The changes from before to after (elements of the same id), null when there are none</summary>
        private static XElement Diff(XElement before, XElement after)
        {
            if (after.Name == "file" || after.Name == "value")
            {
                if (after.Name == "file" ? (string)before.Attribute("size") == (string)after.Attribute("size") && (string)before.Attribute("md") == (string)after.Attribute("md")
                                         : (string)before.Attribute("type") == (string)after.Attribute("type") && before.Value == after.Value)
                    return null;
                XElement changed = Mark(after, 3);
                if (after.Name == "value")
                    changed.Add(new XElement("origin", before.Attributes("enc"), before.Value));
                else
                    changed.Add(new XAttribute("size1", (string)before.Attribute("size")), new XAttribute("md1", (string)before.Attribute("md")),
                        before.Attribute("copy") == null ? null : new XAttribute("cp1", (string)before.Attribute("copy")));
                return changed;
            }
            var result = new XElement(after.Name, after.Attributes(), new XAttribute("si", 0));
            foreach (XElement child in after.Elements())
            {
                XElement old = before.Elements(child.Name).FirstOrDefault(e => (string)e.Attribute("id") == (string)child.Attribute("id"));
                result.Add(old == null ? Mark(child, 2) : Diff(old, child));
            }
            foreach (XElement old in before.Elements().Where(o => !after.Elements(o.Name).Any(e => (string)e.Attribute("id") == (string)o.Attribute("id"))))
                result.Add(Mark(old, 1));
            return result.HasElements ? result : null;
        }

        /// <summary>A copy of the element and everything under it, with that state</summary>
        private static XElement Mark(XElement element, int state)
        {
            var copy = new XElement(element);
            foreach (XElement e in copy.DescendantsAndSelf())
            {
                e.SetAttributeValue("si", state);
                e.SetAttributeValue("copy", null);
            }
            return copy;
        }
    }
}
