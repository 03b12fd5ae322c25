/*
 * Maps a displayed MSI row to a description of its install target using preloaded lookup maps. A
 * Directory row gets the directory's full target path, a File or IniFile row gets the file's
 * target path, and a Component row gets the component info. The key is read from the row's primary
 * column for that table. When a key has no map entry, a translated error text is returned instead,
 * with the key appended for directories and files. Missing inputs, unloaded maps, empty keys and
 * other tables yield null.
 */
namespace Tordadex.MsiEditor.Wpf.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Tordadex.MsiEditor.Constants.Enums;
    using Tordadex.MsiEditor.MsiDataModel;
    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps.Interfaces;
    using Tordadex.MsiEditor.Lookup;

    /// <summary>
    /// Returns absolute target path for Directory, File and IniFile tables when it is possible, or target component info for Component table.
    /// </summary>
    public class TargetPathDataConverter : IMultiValueConverter
    {
        /// <inheritdoc/>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null)
            {
                var row = values[0] as MsiRowView;
                var lookupMaps = values[1] as LookupMaps;

                // Until the maps report themselves as loaded, no target text is produced.
                if (row == null || lookupMaps == null || !lookupMaps.IsLoaded)
                {
                    return null;
                }

                var tableName = row.Row.Table.TableName;
                if (!string.IsNullOrEmpty(tableName))
                {
                    string columnName;

                    switch (tableName)
                    {
                        case "Directory":
                            {
                                columnName = "Directory";
                                var directoryMap = lookupMaps.DirectoryMap;
                                // The key is the cell value of the Directory column turned into
                                // text.
                                var directoryName = row.Row[columnName].ToString();

                                if (directoryMap == null || string.IsNullOrEmpty(directoryName))
                                {
                                    return null;
                                }

                                // An unknown directory key yields the ErrorDirectoryLookupNoDir
                                // text followed by the key, for example "<translated text>
                                // TARGETDIR".
                                var directory = directoryMap[directoryName];
                                if (directory == null)
                                {
                                    return $"{TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorDirectoryLookupNoDir")} {directoryName}";
                                }

                                // A known directory whose full target path has not been resolved
                                // yields the ErrorDirectoryLookupNoPath text followed by the key.
                                return directory.FullTargetPath ??
                                       $"{TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorDirectoryLookupNoPath")} {directoryName}";
                            }

                        case "File":
                        case "IniFile":
                            {
                                // The file map is chosen by table name; when there is none, the
                                // switch breaks and null is returned.
                                var fileMap = lookupMaps.GetFileMap(tableName);
                                if (fileMap != null)
                                {
                                    // The key column follows the map's type rather than the table
                                    // name: "File" for a File map, "IniFile" otherwise.
                                    columnName = fileMap.MapType == LookupMapType.File ? "File" : "IniFile";
                                    var fileKey = row.Row[columnName].ToString();

                                    if (string.IsNullOrEmpty(fileKey))
                                    {
                                        return null;
                                    }

                                    var fileMapItem = fileMap[fileKey];
                                    if (fileMapItem == null)
                                    {
                                        // File maps report a missing entry with
                                        // ErrorFileLookupNoComponent; other map types reuse the
                                        // ErrorDirectoryLookupNoDir text.
                                        return $"{TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource(fileMap.MapType == LookupMapType.File ? "ErrorFileLookupNoComponent" : "ErrorDirectoryLookupNoDir")} {fileKey}";
                                    }

                                    // An entry without a resolved target path gets the same error
                                    // text as a missing entry.
                                    return fileMapItem.FileTargetPath ??
                                           $"{TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource(fileMap.MapType == LookupMapType.File ? "ErrorFileLookupNoComponent" : "ErrorDirectoryLookupNoDir")} {fileKey}";
                                }
                            }

                            // Reached only when no file map exists for the table.
                            break;

                        case "Component":
                            {
                                columnName = "Component";
                                var componentMap = lookupMaps.ComponentMap;
                                var componentKey = row.Row[columnName].ToString();

                                if (componentMap == null || string.IsNullOrEmpty(componentKey))
                                {
                                    return null;
                                }

                                var componentMapItem = componentMap[componentKey];
                                if (componentMapItem == null)
                                {
                                    // A missing component yields the translated error text alone,
                                    // without the key.
                                    return TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ErrorComponentKeyNotFound");
                                }

                                // The component info is returned as stored in the map entry.
                                return componentMapItem.ComponentInfo;
                            }
                    }
                }
            }

            return null;
        }

        /// <inheritdoc/>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
