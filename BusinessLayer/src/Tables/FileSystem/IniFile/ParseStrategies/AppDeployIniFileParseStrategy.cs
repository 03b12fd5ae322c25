/*
 * Converts the INIFileSystem section into IniFile records, with supporting Directory, Component,
 * Registry and Property rows. For each file except appdeployrepackager.ini, it adds a directory
 * and a component, plus a registry value that serves as the component's key path. For each section
 * line, a key or value matching one of the PropertyBase patterns is moved into a new property, and
 * the line's value is replaced with a reference to that property. Property names are built from
 * the ProductName entry already in DB.Property, so that entry must exist before Parse runs.
 * Records are stored through the base indexer, keyed by their IniFile key.
 */
namespace BusinessLayer.Tables.FileSystem.IniFile.ParseStrategies
{
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    using BusinessLayer.Tables.Core.Component;
    using BusinessLayer.Tables.Core.Property;

    using MSILayer.ColumnDataTypes;

    using VALVINEX.Common.MsiDllWrapper;

    using ZetaLongPaths;
    using ZetaLongPaths.Native;

    /// <summary>
    /// App-Deploy ini file parse strategy class
    /// </summary>
    internal class AppDeployIniFileParseStrategy : IniFileBase, IIniFileParseStrategy
    {
        /// <summary>
        /// Parse the XDocument object
        /// </summary>
        /// <param name="document"></param>
        public void Parse(XDocument document)
        {
            if (document.Root == null)
            { return; }

            // The query is deferred. Each file's Name attribute is split into a directory path and
            // a file name, and a missing attribute throws only when the query is enumerated.
            var iniFiles = document.Root.Elements("INIFileSystem")
                    .Descendants("File")
                    .Select(
                        ini =>
                        new IniFileBase.IniFileInfo
                        {
                            Path =
                                ZlpPathHelper.GetDirectoryPathNameFromFilePath(
                                    ini.Attribute("Name").Value),
                            FileName =
                                ZlpPathHelper.GetFileNameFromFilePath(
                                    ini.Attribute("Name").Value),
                            Sections = ini.Elements("Section")
                            .Select(
                            section =>
                            new IniFileBase.SectionInfo
                            {
                                Name =
                                    new Formatted(
                                        section.Attribute("Name")
                                            .Value),
                                Key =
                                    new Formatted(
                                        section.Attribute("Key")
                                            .Value),
                                Value =
                                    new Formatted(
                                        section.Attribute("Value")
                                            .Value)
                            })
                        });

            foreach (var ini in iniFiles)
            {
                // ReSharper disable once HardCodedStringLiteral
                if (ini.FileName.ToLower() == "appdeployrepackager.ini")
                {
                    // The file name is compared in lower case, so any casing of
                    // appdeployrepackager.ini is skipped.
                    continue;
                }

                var j = DB.Directory.AddRecord(ini.Path);
                var iniComponentKey = DB.Component.AddRecord(ini.FileName, j, new Identifier(ini.FileName, false));

                // Because the component is marked RegistryKeyPath, its KeyPath refers to this
                // registry value: value "1" named after the file under HKLM and DummyKey.
                var iniRegKey = DB.Registry.AddRecord(RegistryRoots.HKLM, DummyKey, ini.FileName, "1", iniComponentKey);

                DB.Component[iniComponentKey].Attributes = ComponentAttributes.RegistryKeyPath;
                DB.Component[iniComponentKey].KeyPath = iniRegKey;

                foreach (var section in ini.Sections)
                {
                    var value = section.Value;

                    // Only the first matching key pattern is used, because of the break. A line
                    // whose key and value both match gets two properties, and the value pattern's
                    // reference is the one written.
                    foreach (var keyProp in PropertyBase.keyPatterns.Where(keyProp => keyProp.Match(section.Key.ToString()).Success))
                    {
                        // The name is "<ProductName>_<section><key>". For example, "App", "Main"
                        // and "Path" give "App_MainPath", uppercased to "APP_MAINPATH". A name
                        // longer than 72 characters is cut to its first 70, while names of 71 or
                        // 72 characters are kept.
                        var propValue = string.Format(
                            "{0}_{1}{2}",
                            DB.Property[(Identifier)"ProductName"].Value,
                            section.Name,
                            section.Key);

                        if (propValue.Length > 72)
                        {
                            propValue = propValue.Substring(0, 70);
                        } 

                        var uniqueValue = NewUniqueKey(propValue.ToUpper());
                       
                        DB.Property.AddRecord(
                            uniqueValue,
                                section.Value.ToString());

                        // The line's value becomes "[APP_MAINPATH]", so the installer substitutes
                        // the stored property value at install time.
                        value = new Formatted(string.Format("[{0}]", uniqueValue));

                        break;
                    }

                    // Value patterns are matched against the original section.Value, not against a
                    // reference set by the key loop, and the new property also stores the original
                    // value.
                    foreach (var valProp in PropertyBase.valuePatterns.Where(valProp => valProp.Match(section.Value.ToString()).Success))
                    {
                        var propValue = string.Format(
                                "{0}_{1}{2}",
                                DB.Property[(Identifier)"ProductName"].Value,
                                section.Name,
                                section.Key);

                        if (propValue.Length > 72)
                        {
                            propValue = propValue.Substring(0, 70);
                        }

                        var uniqueValue = NewUniqueKey(propValue.ToUpper());
                        
                        DB.Property.AddRecord(
                            uniqueValue,
                                section.Value.ToString());

                        value = new Formatted(string.Format("[{0}]", uniqueValue));

                        break;
                    }

                    var uniqueLongName = ini.FileName;
                    // The short name comes from the file name and the directory key. The record
                    // key comes from NewUniqueKey on the file name, which gives each line of the
                    // same file its own record.
                    var shortName = ShortNamesHelper.GetComplexFileName(ini.FileName, (string)j);
                    // Reserved symbols are removed from the key and the value, and every line uses
                    // the CreateLine action.
                    var complexSectionInfo = new IniFileRecord(
                        NewUniqueKey(uniqueLongName), shortName, DB.Component[iniComponentKey].Directory,
                        section.Name, RemoveReservedSymbols(section.Key.ToString()), RemoveReservedSymbols(value.ToString()),
                        IniFileActions.CreateLine, iniComponentKey);
                    // Assigning through the indexer replaces any record already stored under the
                    // same IniFile key.
                    base[complexSectionInfo.IniFile] = complexSectionInfo;
                }
            }
        }
    }
}
