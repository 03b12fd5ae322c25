/*
 * Turns rows of the MSI IniFile table into keyed IniFileRecord objects and helps rewrite INI
 * values that hold absolute paths. Parse reads each row and builds a record from its raw strings.
 * If the parser already resolved that entry, Parse swaps in the resolved section, key and value
 * and keeps the raw text as the originals. StringParsing and RemoveReservedSymbols are standalone
 * helpers that depend on the File and Directory tables being loaded in DB. The type is abstract,
 * so a derived table supplies the rest of IdentifierTable's contract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using MSILayer.ColumnDataTypes;
using MsiDataModel;
using VALVINEX.Common.MsiDllWrapper;
using ZetaLongPaths;

namespace BusinessLayer.Tables.FileSystem.IniFile
{
    internal abstract class IniFileBase : IdentifierTable<IniFileRecord>, IParseMsiStrategy
    {
        public struct IniFileInfo
        {
            public String Path { get; set; }
            public String FileName { get; set; }
            public IEnumerable<SectionInfo> Sections { get; set; }
        }

        /// <summary>
        /// Holds one section/key/value triple with its action; Parse fills every member except
        /// IsHardcodeReplaced, which stays false there.
        /// </summary>
        public struct SectionInfo
        {
            public Formatted Name { get; set; }
            public Formatted Key { get; set; }
            public Formatted Value { get; set; }
            public IniFileActions Action { get; set; }
            public Boolean IsHardcodeReplaced { get; set; }
        }

        /// <summary>
        /// A registry-style path whose bracketed parts are property references, kept as given.
        /// </summary>
        public const String DummyKey = @"Software\[Manufacturer]\[ProductName]\IniFiles";

        public override string TableName => "IniFile";

        /// <summary>
        /// Escaping the Reserved Symbols "{}"
        /// </summary>
        public Formatted RemoveReservedSymbols(String value)
        {
            // An empty pattern splits between every character, so "a{b" becomes "", "a", "{", "b",
            // "". Joining the pieces back together rebuilds the input with only the replaced
            // characters changed.
            Regex r = new Regex("");
            var result = String.Empty;

            String[] tokensArr = r.Split(value);

            for (var i = 0; i < tokensArr.Length; i++)
            {
                var actualChar = tokensArr[i];

                // A brace is escaped only when its partner is absent from the whole value: "a{b"
                // gives "a[\{]b", while "a{b}" stays unchanged because a paired brace is left as
                // is.
                if (tokensArr[i] == "{" && value.Contains("{") && !value.Contains("}"))
                {
                    actualChar = @"[\{]";
                }

                if (tokensArr[i] == "}" && value.Contains("}") && !value.Contains("{"))
                {
                    actualChar = @"[\}]";
                }

                result += actualChar;
            }

            return new Formatted(result);
        }

        /// <summary>
        /// Returns the value unchanged unless it contains a drive-style ":\". An existing file
        /// that the File table holds in the same folder becomes "[#FileId]". Otherwise the
        /// longest matching directory prefix becomes "[DirId]" followed by the remaining tail.
        /// </summary>
        public String StringParsing(String value)
        {
            String ret = value;

            // Only text with a drive separator such as "C:\" is treated as a path; anything else
            // passes straight through.
            if (!ret.Contains(@":\"))
            {
                return ret;
            }

            Boolean isFile = false;

            try
            {
                // A malformed path makes the constructor or Exists throw, and the catch below
                // treats that the same as "not a known file".
                ZlpFileInfo file = new ZlpFileInfo(ret);

                if (file.Exists)
                {
                    String fileName = file.Name.ToLower();
                    String folderPath = file.DirectoryName;

                    // File names are compared without regard to case against both the short and
                    // long names, and the first match in the same folder wins.
                    var fileObjects = DB.File.Values.Where(file_ =>
                                                           {
                                                               String fileNameShort = (file_.FileName.Short ?? String.Empty).ToLower();
                                                               String fileNameLong = (file_.FileName.Long ?? String.Empty).ToLower();

                                                               return (fileNameShort.Equals(fileName) || fileNameLong.Equals(fileName)) &&
                                                                      String.Equals(ZlpPathHelper.GetDirectoryPathNameFromFilePath(file_.SetPath), folderPath, StringComparison.InvariantCultureIgnoreCase);
                                                           });

                    if (fileObjects.Any())
                    {
                        isFile = true;
                        Identifier fileId = fileObjects.FirstOrDefault().File;
                        ret = "[#" + fileId + "]";
                    }
                    else
                    {
                        isFile = false;
                    }
                }
            }
            catch (Exception ex)
            {
                isFile = false;
            }

            // isFile also serves as the "matched" flag for the directory search, so it is set to
            // true whenever a directory prefix is found.
            if (!isFile)
            {
                String fileNameOnTheEnd = String.Empty;

                // The last segment is split off as the tail. For "C:\App\data\my.ini" the tail is
                // "my.ini" and the search starts at "C:\App\data". A trailing backslash just drops
                // the separator and leaves the tail empty.
                if (!ret.EndsWith(@"\"))
                {
                    fileNameOnTheEnd = ret.Substring(ret.LastIndexOf(@"\", StringComparison.Ordinal) + 1);
                    ret = ret.Substring(0, ret.LastIndexOf(@"\", StringComparison.Ordinal));
                }
                else
                {
                    ret = ret.Substring(0, ret.LastIndexOf(@"\", StringComparison.Ordinal));
                }

                // Cutting "C:\x" at its last backslash leaves "C:". The backslash is put back so
                // the root resolves as "C:\".
                if (ret.EndsWith(":"))
                {
                    ret += @"\";
                }

                try
                {
                    do
                    {
                        var dir = new ZlpDirectoryInfo(ret);

                        if (dir.Exists)
                        {
                            // Paths containing "~" are replaced by the directory's FullName before
                            // they are compared with Directory table paths.
                            if (ret.Contains("~"))
                            {
                                ret = dir.FullName;
                            }

                            // A directory row with SubDir set must match the path exactly,
                            // ignoring case. A row without it matches any path that starts with
                            // its own path. The first match in table order wins.
                            var directoryObjects = DB.Directory.Values.Where(dir_ =>
                                                                             {
                                                                                 String pathDir = DB.Directory.GetPath(dir_.DirectoryId).ToLower();

                                                                                 return dir_.SubDir && pathDir.Equals(ret.ToLower()) ||
                                    !dir_.SubDir && ret.ToLower().StartsWith(pathDir);
                                                                             });

                            if (directoryObjects.Any())
                            {
                                isFile = true;
                                Identifier dirId = directoryObjects.FirstOrDefault().DirectoryId;
                                ret = "[" + dirId + "]" +
                                      fileNameOnTheEnd;
                            }
                            else
                            {
                                // The walk stops at a drive root such as "C:\" (three characters),
                                // which leaves ret changed and no match found, so the guard at the
                                // end restores the input.
                                if (!ret.Contains(@"\") || ret.Length <= 3) //for C:\ ( X:\ ) drives \ symbol is only for the root
                                {
                                    break;
                                }

                                // The current last folder moves onto the tail. "C:\App\data" with
                                // tail "my.ini" becomes "C:\App" with tail "data\my.ini", and the
                                // loop tries again one level up.
                                fileNameOnTheEnd = ret.Substring(ret.LastIndexOf(@"\",
                                    StringComparison.Ordinal) +
                                    1) + @"\" +
                                    fileNameOnTheEnd;
                                ret = ret.Substring(0,
                                    ret.LastIndexOf(@"\", StringComparison.Ordinal));
                            }
                        }
                        else
                        {
                            // When a folder on the way up does not exist on this machine, the
                            // search ends and the original input is given back below.
                            break;
                        }
                    } while (!isFile);
                }
                catch (Exception ex)
                {
                    // Any failure during the walk gives back the untouched input.
                    ret = value;
                }
            }

            // Without a match, any partial trimming is discarded, so the caller gets either a
            // bracketed reference or exactly what it passed in.
            if (!isFile && !ret.Equals(value))
            {
                ret = value;
            }

            return ret;
        }

        public void Parse(MsiParsed msi)
        {
            // When the package has no such table, Parse adds nothing.
            MsiTable iniFileTable = msi.Msi.GetTable("inifile");

            if (iniFileTable != null)
            {
                foreach (MsiRow row in iniFileTable.Rows)
                {
                    var iniFileIdStr = row["IniFile"] as String;
                    var fileName = new Filename(row["FileName"] as String, false);
                    var dirPropertyStr = row["DirProperty"] as String;
                    var sectionStr = row["Section"] as String;
                    var keyStr = row["Key"] as String;
                    var valueStr = row["Value"] as String;
                    var actionInt = row.GetInteger(iniFileTable.Columns["Action"]);
                    var componentStr = row["Component_"] as String;

                    var section = new SectionInfo
                    {
                        Name = new Formatted(sectionStr),
                        Key = new Formatted(keyStr),
                        Value = new Formatted(valueStr),
                        Action = (IniFileActions)actionInt
                    };

                    // This constructor takes a DirProperty, and it throws if the DirProperty
                    // column was null in the row. Marking the record Ignore flags it as read from
                    // the package rather than created here.
                    IniFileRecord newRecord = new IniFileRecord(new Identifier(iniFileIdStr, false), fileName, new Identifier(dirPropertyStr, false), section.Name, section.Key, section.Value, section.Action, new Identifier(componentStr, false))
                    {
                        PersistAction = DataLayer.RecordAction.Ignore
                    };

                    // Entries are matched to the row by the IniFile identifier string; the first
                    // match is used.
                    MsiIniFileItem parsedIniFileItem = msi.ParsedIniFiles.FirstOrDefault(item => item.IniFile == iniFileIdStr);

                    if (parsedIniFileItem != null)
                    {
                        // Order matters: the Section, Key and Value setters also overwrite their
                        // Original counterparts. So each Original value must be assigned after its
                        // resolved value, or the raw text would be lost.
                        newRecord.Section = new Formatted(parsedIniFileItem.ResolvedSection);
                        newRecord.OriginalSection = new Formatted(parsedIniFileItem.Section);
                        newRecord.Key = new Formatted(parsedIniFileItem.ResolvedKey);
                        newRecord.OriginalKey = new Formatted(parsedIniFileItem.Key);
                        newRecord.Value = new Formatted(parsedIniFileItem.ResolvedValue);
                        newRecord.OriginalValue = new Formatted(parsedIniFileItem.Value);
                    }

                    // Records are keyed by their IniFile identifier.
                    Add(newRecord.IniFile, newRecord);
                }
            }
        }
    }
}
