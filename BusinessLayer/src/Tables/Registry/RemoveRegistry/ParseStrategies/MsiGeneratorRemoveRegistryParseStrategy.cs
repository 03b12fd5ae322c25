/*
 * Turns registry keys and values that a diff document flags as removed into RemoveRegistry rows,
 * or into deletions from other tables. Parse makes two passes, first over key elements and then
 * over value elements, each with incl and si equal to "1". In both passes an item whose parent key
 * is itself flagged si="1" is skipped, so a removed subtree yields only its top key. ODBC paths go
 * to the ODBC tables first. Other paths drop matching Registry rows when UpdateRegistry is applied
 * and, outside MST packages, add RemoveRegistry rows under a shared component whose key path is an
 * HKLM marker value.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Configurations;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Registry.RemoveRegistry.ParseStrategies
{
    class MsiGeneratorRemoveRegistryParseStrategy : RemoveRegistryBase, IRemoveRegistryParseStrategy
    {
        public void Parse(XDocument document)
        {
            // A document without a root element adds nothing.
            if (document.Root == null)
            {
                return;
            }

            foreach (XElement element in document.Root.Element("registry").Descendants("key").Where(element => element.Attribute("incl") != null && element.Attribute("incl").Value == "1" && element.Attribute("si") != null && element.Attribute("si").Value == "1"))
            {
                string key;
                RegistryRoots root;

                if (element.Attribute("path") != null)
                {
                    // Builds the full path from this key and its ancestor keys, outermost first,
                    // with trailing backslashes trimmed. For example, HKEY_CURRENT_USER, Software
                    // and Foo give HKEY_CURRENT_USER\Software\Foo.
                    string rootKey = string.Join("\\", element.AncestorsAndSelf("key").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray());
                    // key is the path without the hive, for example Software\Foo with root HKCU.
                    key = SetRoot(rootKey, out root);
                    XAttribute elementAttribute = element.Parent.Attribute("si");

                    // Only the top key of a removed subtree gets a row. A key whose parent is also
                    // flagged si="1" is already covered by the parent's removal.
                    if ((elementAttribute == null || elementAttribute.Value != "1"))
                    {
                        // The last path segment names the row: for ...\Software\Foo it is Foo, so
                        // the identifier is DefaultRegistry followed by Foo. It is cut to 70
                        // characters before NewUniqueKey derives the row key.
                        string verb = rootKey.Substring(rootKey.LastIndexOf('\\') + 1);
                        string recordKey = DefaultRegistry + verb;

                        if (recordKey.Length > 70)
                        {
                            recordKey = recordKey.Substring(0, 70);
                        }

                        Identifier newKey = NewUniqueKey(recordKey);

                        Identifier component_ = new Identifier("RemoveRegistry", false);
                        Identifier registryComponent_ = null;

                        string normalizedKey = key.Replace(@"\Wow6432Node", string.Empty); // odbc driver or datasource key is also written in the fonctionality driver key, to avoid writing with wow, the normalizedKey is compared witout odbc and wow elements
                        // A driver or data source key that the ODBC table deletes, so that the
                        // call returns true, gets no RemoveRegistry row. When the call returns
                        // false, the key falls through to the generic handling. The prefix test
                        // ignores case, and the hive plays no part because key no longer carries
                        // it.
                        if (normalizedKey.StartsWith(@"software\odbc\odbcinst.ini\", StringComparison.InvariantCultureIgnoreCase) && DB.ODBCDriver.DeleteODBCDriver(verb))
                        { /* nothing to do */ }
                        else if (normalizedKey.StartsWith(@"software\odbc\odbc.ini\", StringComparison.InvariantCultureIgnoreCase) && DB.ODBCDataSource.DeleteODBCDataSource(verb))
                        { /* nothing to do */ }
                        else
                        {
                            // With UpdateRegistry applied, every Registry row with the same root
                            // and exactly the same key, ignoring case, is dropped. Rows under
                            // subkeys are not matched here.
                            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                            {
                                var registriesToDelete = DB.Registry.Values.Where(record => record.Root == root && record.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase));
                                foreach (var record in registriesToDelete)
                                {
                                    DB.Registry.DeleteRegistry(record);
                                }
                            }

                            // MST packages only get the deletions above, with no RemoveRegistry
                            // row or supporting records.
                            if (DB.PackageType != PackageType.Mst)
                            {
                                // Adds the marker value RemoveRegistry=1 under HKLM
                                // Software\[Manufacturer]\[ProductName]\RemoveRegistry only once.
                                // Its identifier becomes the key path of the component created
                                // below, while the value itself already points at the identifier
                                // RemoveRegistry.
                                if (!DB.Registry.Values.Any(record =>
                                    record.Root == RegistryRoots.HKLM
                                    && record.Key.ToString().Equals(@"Software\[Manufacturer]\[ProductName]\RemoveRegistry", StringComparison.InvariantCultureIgnoreCase)
                                    && record.Name.ToString().Equals("RemoveRegistry", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    registryComponent_ = DB.Registry.AddRecord(
                                                        RegistryRoots.HKLM, // use HKLM as DB.Registry.DefaultRoot,
                                                        @"Software\[Manufacturer]\[ProductName]\RemoveRegistry",
                                                        "RemoveRegistry",
                                                        "1",
                                                        component_);
                                }

                                // The component is created only once, under TARGETDIR, and its
                                // attributes are set by assignment to RegistryKeyPath alone. The
                                // identifier it returns is the one the new row references.
                                if (!DB.Component.ContainsKey(component_))
                                {
                                    component_ = DB.Component.AddRecord("RemoveRegistry", Identifier.TARGETDIR, registryComponent_);
                                    DB.Component.AddedRecord.Attributes = VALVINEX.Common.MsiDllWrapper.ComponentAttributes.RegistryKeyPath;
                                }
                                
                                // In the RemoveRegistry table, the Name "-" deletes the whole key
                                // with its values and subkeys when the component is installed.
                                this[newKey] = new RemoveRegistryRecord(
                                                newKey,
                                                root,
                                                new RegPath(key),
                                                new Formatted("-"),
                                                component_);
                            }
                        }
                    }
                }
            }

            // The value pass skips values whose own key is flagged si="1", because the key pass
            // already gives that key a removal row.
            foreach (XElement element in document.Root.Element("registry").Descendants("value").Where(element => element.Attribute("incl") != null && element.Attribute("incl").Value == "1" && element.Attribute("si") != null && element.Attribute("si").Value == "1" && (element.Parent.Attribute("si") == null || element.Parent.Attribute("si").Value != "1")))
            {
                string key;
                RegistryRoots root;

                if (element.Parent.Attribute("path") != null)
                {
                    // Rebuilds the path the same way as the key pass, but starts from the value's
                    // parent key.
                    string rootKey = string.Join("\\", element.Parent.AncestorsAndSelf("key").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray());
                    key = SetRoot(rootKey, out root);
                    XAttribute elementAttribute = element.Attribute("si");

                    if (elementAttribute != null && elementAttribute.Value == "1")
                    {
                        XAttribute inclAttribute = element.Attribute("incl");

                        if (inclAttribute != null && inclAttribute.Value == "1")
                        {
                            XAttribute nameAttribute = element.Attribute("name");

                            if (nameAttribute != null)
                            {
                                // currentKey is the last key segment. For example, for
                                // ...\odbcinst.ini\MyDriver it is MyDriver, which is passed with
                                // the value name to the ODBC attribute deletions.
                                string currentKey = rootKey.Substring(rootKey.LastIndexOf("\\") + 1);

                                string verb = DefaultRegistry + currentKey;
                                if (verb.Length > 70)
                                {
                                    verb = verb.Substring(0, 70);
                                }
                                
                                Identifier newKey = NewUniqueKey(verb);

                                // "@" denotes the default value and maps to an empty Name. Other
                                // names lose their double quotes, so "InstallDir" in quotes
                                // becomes InstallDir.
                                string recordValue = nameAttribute.Value == "@" ? string.Empty : nameAttribute.Value.Replace("\"", string.Empty);
                                Identifier component_ = new Identifier("RemoveRegistry", false);
                                Identifier registryComponent_ = null;

                                string normalizedKey = key.Replace(@"\Wow6432Node", string.Empty); // odbc driver or datasource key is also written in the fonctionality driver key, to avoid writing with wow, the normalizedKey is compared witout odbc and wow elements
                                // The order matters. A key of odbcinst.ini\odbc drivers also
                                // starts with odbcinst.ini\, so DeleteAttribute runs first and the
                                // driver branch is reached only when it returns false. Under
                                // odbc.ini the exact odbc data sources key is tested before the
                                // generic attribute branch.
                                if (normalizedKey.StartsWith(@"software\odbc\odbcinst.ini\", StringComparison.InvariantCultureIgnoreCase) && DB.ODBCAttribute.DeleteAttribute(currentKey, recordValue))
                                { /* nothing to do */ }
                                else if (normalizedKey.Equals(@"software\odbc\odbcinst.ini\odbc drivers", StringComparison.InvariantCultureIgnoreCase) && DB.ODBCDriver.DeleteODBCDriver(recordValue))
                                { /* nothing to do */}
                                else if (normalizedKey.Equals(@"software\odbc\odbc.ini\odbc data sources", StringComparison.InvariantCultureIgnoreCase) && DB.ODBCDataSource.DeleteODBCDataSource(recordValue))
                                { /* nothing to do */}
                                else if (normalizedKey.StartsWith(@"software\odbc\odbc.ini\", StringComparison.InvariantCultureIgnoreCase) && DB.ODBCSourceAttribute.DeleteAttribute(currentKey, recordValue))
                                { /* nothing to do */}
                                else
                                {
                                    // Looks for a Registry row with the same root, key and name,
                                    // all compared ignoring case, and uses only the first match.
                                    var registryRecordToDelete = DB.Registry.Values.FirstOrDefault(record =>
                                                                                                    record.Root == root &&
                                                                                                    record.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase) &&
                                                                                                    record.Name.ToString().Equals(recordValue, StringComparison.InvariantCultureIgnoreCase));

                                    // A value that the package itself writes gets no
                                    // RemoveRegistry row. It is dropped from the Registry table
                                    // only when UpdateRegistry is applied and is otherwise kept.
                                    if (registryRecordToDelete != null)
                                    {
                                        if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                                        {
                                            DB.Registry.DeleteRegistry(registryRecordToDelete);
                                        }
                                    }
                                    else
                                    {
                                        // Outside MST packages, values that the package does not
                                        // write get a RemoveRegistry row.
                                        if (DB.PackageType != PackageType.Mst)
                                        {
                                            // Unlike the key pass, this marker check matches only
                                            // root and key, with a case-sensitive comparison, so
                                            // any value under that key counts as the marker.
                                            if (!DB.Registry.Values.Any(record
                                                                        => record.Root == RegistryRoots.HKLM
                                                                        && record.Key.ToString().CompareTo(@"Software\[Manufacturer]\[ProductName]\RemoveRegistry") == 0))

                                            {
                                                registryComponent_ = DB.Registry.AddRecord(
                                                                    RegistryRoots.HKLM, // use HKLM as DB.Registry.DefaultRoot,
                                                                    @"Software\[Manufacturer]\[ProductName]\RemoveRegistry",
                                                                    "RemoveRegistry",
                                                                    "1",
                                                                    component_);
                                            }

                                            if (!DB.Component.ContainsKey(component_))
                                            {
                                                component_ = DB.Component.AddRecord("RemoveRegistry", Identifier.TARGETDIR, registryComponent_);
                                                DB.Component.AddedRecord.Attributes = VALVINEX.Common.MsiDllWrapper.ComponentAttributes.RegistryKeyPath;
                                            }

                                            // The row's Name is the value name, or empty for the
                                            // default value, so only that value is removed.
                                            this[newKey] = new RemoveRegistryRecord(
                                                            newKey,
                                                            root,
                                                            new RegPath(key),
                                                            new Formatted(recordValue),
                                                            component_);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Strips the hive prefix and returns the rest of the path. Unknown hives leave root at
        /// RegistryRoots.Unknown (-1), and the path is returned unchanged. The
        /// prefix test is case-sensitive. Replace removes every occurrence of the prefix, not just
        /// the leading one.
        /// </summary>
        private static string SetRoot(string key, out RegistryRoots root)
        {
            string normalizedKey = key;
            root = RegistryRoots.Unknown;
            if (key.StartsWith("HKEY_CLASSES_ROOT"))
            {
                root = RegistryRoots.HKCR;
                normalizedKey = key.Replace(@"HKEY_CLASSES_ROOT\", string.Empty);
            }
            else if (key.StartsWith("HKEY_LOCAL_MACHINE"))
            {
                root = RegistryRoots.HKLM;
                normalizedKey = key.Replace(@"HKEY_LOCAL_MACHINE\", string.Empty);
            }
            else if (key.StartsWith("HKEY_CURRENT_USER"))
            {
                root = RegistryRoots.HKCU;
                normalizedKey = key.Replace(@"HKEY_CURRENT_USER\", string.Empty);
            }

            // For example, HKEY_LOCAL_MACHINE\Software\Foo returns Software\Foo with root HKLM. A
            // bare HKEY_LOCAL_MACHINE with no trailing backslash gets root HKLM but is returned
            // whole.
            return normalizedKey;
        }
    }
}
