/*
 * Turns shortcut entries from an XML resource document into ShortCutInfo records, then settles
 * which directory becomes INSTALLDIR in the static DB tables. Parse filters the link file elements
 * and resolves each one's target, ordered arguments, icon, window style, advertise flag and parent
 * directory attributes. It stores the results in Shortcuts. Afterwards InstallDirSet reads those
 * shortcuts to choose a directory. The private overload renames or redirects that directory, and
 * ReplaceInstallDir rewrites shortcut arguments that named the old id. Shortcuts must be filled
 * before InstallDirSet runs, because its silent-mode search depends on them.
 */
using BusinessLayer.Configurations;
using VALVINEX.Common.Adapters;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.MsiDllWrapper;
using VALVINEX.Common.Utils;
using Microsoft.Deployment.WindowsInstaller;
using MsiGenerator.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ZetaLongPaths;
using BusinessLayer.Utils;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.Core;
using DataLayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem.Shortcut.ParseStrategies
{
    /// <summary>
    /// Parse strategy with no fields of its own: it works through the Shortcuts member, the static
    /// DB tables and the GeneralConfiguration and ProfileConfiguration settings.
    /// </summary>
    internal class MsiGeneratorShortcutParseStrategy : ShortcutBase, IShortcutParseStrategy
    {
        /// <summary>
        /// parsing soft resource file in order to suppliement the shortcuts
        /// </summary>
        /// <param name="document"></param>
        /// <seealso cref="BusinessLayer.Tables.Interfaces.IParseStrategy"/>
        public void Parse(XDocument document)
        {
            // A document without a root returns before either phase, so Shortcuts and the DB
            // tables stay as they were.
            if (document.Root == null)
            {
                return;
            }

            // Shortcuts are collected locally and published only at the end, so a run that finds
            // none leaves any earlier Shortcuts value in place.
            var shortcuts = new List<ShortCutInfo>();

            // Keeps file elements with type 'lnk' (any case), incl exactly '1', si anything but
            // '1', and a parsed attribute that is not '0'. An element missing type, incl, si or
            // parsed is dropped.
            IEnumerable<XElement> filesWithShortcut =
                from element in document.Root.Descendants("file")
                where element.Attribute("type") != null && element.Attribute("type").Value.Equals("lnk", StringComparison.OrdinalIgnoreCase) && element.Attribute("incl") != null && element.Attribute("incl").Value.Equals("1") && element.Attribute("si") != null && !element.Attribute("si").Value.Equals("1") && element.Attribute("parsed") != null && !element.Attribute("parsed").Value.Equals("0")
                select element;

            foreach (var file in filesWithShortcut)
            {
                var shortcutElement = file.Element("shortcut");
                // A shortcut child without a target attribute is skipped silently. The target may
                // still be an empty string, which later gives an empty ExeName and ExePath.
                if (shortcutElement != null && shortcutElement.Attribute("target") != null)
                {
                    var target = shortcutElement.Attribute("target").Value;
                    // Elements whose parsed value is '2' pass the query but are not built here, so
                    // only the other non-zero values reach the build step.
                    if (file.Attribute("parsed").Value.CompareTo("2") != 0)
                    {

                        // The path comes from the file's cp attribute, else from the parent's
                        // FullPath, else from the path attributes of the enclosing dir elements.
                        // Those are joined outermost first with trailing backslashes trimmed, so
                        // 'C:\App\' then 'bin' give 'C:\App\bin'.
                        string fullPath = file.Attribute("cp") != null ? file.Attribute("cp").Value
                            : file.Parent.Attribute("FullPath") != null ? file.Parent.Attribute("FullPath").Value //Full path for directories without cp 
                            : string.Join(@"\", (file.AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\'))).Reverse().ToArray());

                        // A path starting with '.\' is rebased: the dot is dropped and a folder is
                        // put in front. That folder is the one holding DiffFileLocation, or a
                        // Packages folder under the application base directory when that setting
                        // is empty. So '.\sub\x.lnk' becomes that folder followed by '\sub\x.lnk'.
                        fullPath = fullPath.IndexOf(@".\") == 0 ? fullPath.Remove(0, 1).Insert(0, !string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages")) : fullPath;
                        bool isAdv =  false;
                        var advAttr = shortcutElement.Attribute("advertised");
                        bool? advertisedValue = null;
                        // An advertised attribute that is absent or not a valid bool leaves
                        // advertisedValue null, which hands the decision to the profile setting
                        // below. An explicit true or false always wins over the profile.
                        if (advAttr != null && bool.TryParse(advAttr.Value, out bool parsedAdvertised))
                        {
                            advertisedValue = parsedAdvertised;
                        }

                        if (advertisedValue != null)
                        {
                            isAdv = advertisedValue.Value;
                        }
                        else
                        {
                            // Profile fallback: AllAdvertized advertises every shortcut. OnlyExe
                            // advertises those whose target contains '.exe' (case-sensitive,
                            // anywhere in the string). IsAdvertized, NoneAdvertized and any other
                            // value leave it not advertised.
                            switch (ProfileConfiguration.CurrentProfile.AdvertizingShortcuts)
                            {
                                case ShortcutsParseType.IsAdvertized:
                                    break;
                                case ShortcutsParseType.AllAdvertized:
                                    isAdv = true;
                                    break;
                                case ShortcutsParseType.OnlyExe:
                                    if (target.Contains(".exe"))
                                    {
                                        isAdv = true;
                                    }
                                    break;
                                case ShortcutsParseType.NoneAdvertized:
                                default:
                                    break;
                            }
                        }


                        // The shortcut's Directory is taken from the parent's FullPath attribute,
                        // not from the fullPath computed above.
                        string folderPath = file.Parent.Attribute("FullPath").Value;
                        string arguments = string.Empty;

                        // A new FormattedHelper is built over the document root for each shortcut
                        // and used only to resolve its argument string.
                        var formattedHelper = new FormattedHelper(document.Root);
                        if (shortcutElement.HasElements)
                        {
                            // Arguments are keyed by their integer pos. Entries without pos, or
                            // with a pos that does not parse, are ignored. A repeated pos makes
                            // Dictionary.Add throw.
                            Dictionary<int, ShortCutArgumentInfo> args = new Dictionary<int, ShortCutArgumentInfo>();
                            foreach (var arg in shortcutElement.Elements("argument"))
                            {
                                var posAttr = arg.Attribute("pos");
                                if (posAttr != null)
                                {
                                    if (int.TryParse(posAttr.Value, out int pos))
                                    {
                                        var value = arg.Attribute("value") != null ? arg.Attribute("value").Value : string.Empty;
                                        var paramAppId = arg.Attribute("app_param_id") != null ? arg.Attribute("app_param_id").Value : string.Empty;

                                        // An explicit quotes attribute decides quoting: '1' means
                                        // quoted, anything else means not. Without the attribute,
                                        // a value is quoted only when it contains a space, so
                                        // 'C:\My App' gets quotes and '/s' does not.
                                        var quote = arg.Attribute("quotes") != null ? arg.Attribute("quotes").Value.CompareTo("1") == 0 : value.Contains(' ');
                                        var argument = new ShortCutArgumentInfo()
                                        {
                                            Value = value,
                                            Pos = pos,
                                            Quotes = quote
                                        };

                                        args.Add(pos, argument);
                                    }
                                }
                            }

                            // Builds the command line in ascending pos order, from 1 up to the
                            // number of parsed arguments, joining values with single spaces. For
                            // example, pos 1 '/s' and pos 2 'C:\My App' with automatic quoting
                            // give /s "C:\My App".
                            for (int argIter = 1; argIter <= args.Count; argIter++)
                            {
                                if (args.ContainsKey(argIter))
                                {
                                    var temp = args[argIter].Value;

                                    if (args[argIter].Quotes)
                                    {
                                        temp = "\"" + temp + "\"";
                                    }

                                    if (argIter == 1)
                                    {
                                        arguments = temp;
                                    }
                                    else
                                    {
                                        arguments = arguments + " " + temp;
                                    }
                                }
                            }
                        }


                        Identifier folder;
                        formattedHelper.SuppressCrossReferences = true;
                        // Cross references are suppressed while formatting.
                        // folder is set when the text resolves to a folder reference.
                        arguments = formattedHelper.ParseString(arguments, null, false, out folder, isRegMultiString: false);
                        // When the resolved text still contains a '[#' file reference and
                        // ParseString reported a folder, ReplaceLongFileNameLink rewrites those
                        // references. Otherwise the parsed text is kept as it is.
                        if ((arguments.Contains("[#")) && (folder != null))
                            arguments = formattedHelper.ReplaceLongFileNameLink(arguments);


                        // The target is split with ZlpFileInfo: 'C:\App\bin\run.exe' gives ExeName
                        // 'run.exe' and ExePath 'C:\App\bin'. An empty target gives empty strings
                        // for both.
                        string exeName;
                        if (!string.IsNullOrEmpty(target))
                            exeName = new ZlpFileInfo(target).Name;
                        else
                            exeName = string.Empty;

                        string exePath;
                        if (!string.IsNullOrEmpty(target))
                        {
                            exePath = new ZlpFileInfo(target).DirectoryName;
                        }
                        else
                            exePath = string.Empty;

                        string workingDirectory;
                        var workingDirectoryAttr = shortcutElement.Attribute("work_dir");
                        // work_dir is normalised to a full path through ZlpFileInfo.FullName. An
                        // absent or empty attribute gives an empty working directory.
                        if (workingDirectoryAttr != null && !string.IsNullOrEmpty(workingDirectoryAttr.Value))
                        {
                            workingDirectory = new ZlpFileInfo(workingDirectoryAttr.Value).FullName;
                        }
                        else
                            workingDirectory = string.Empty;

                        var iconPath = shortcutElement.Attribute("icon_path");
                        var icon = iconPath != null ? iconPath.Value : string.Empty;

                        //remove the index
                        var tempIcon = icon;
                        int index = 0;
                        var iconExtracted = shortcutElement.Attribute("icon_extracted");
                        string extraxtedIconPath = string.Empty;
                        // icon_extracted is resolved against the folder holding DiffFileLocation.
                        // If it is absent or empty, the extracted icon path stays empty.
                        if (iconExtracted != null && !string.IsNullOrEmpty(iconExtracted.Value))
                        {
                            extraxtedIconPath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), iconExtracted.Value);
                        }

                        // icon_path 'C:\App\app.exe,2' splits into Icon 'C:\App\app.exe' and
                        // IconIndex 2. ',0', with nothing before the comma, falls back to the
                        // target path. The text after the first comma must be an integer or
                        // Convert.ToInt32 throws. Without a comma the whole value is the icon and
                        // the index stays 0.
                        if (icon.Contains(","))
                        {
                            tempIcon = icon.Substring(0, icon.IndexOf(","));
                            if (string.IsNullOrEmpty(tempIcon))
                            {
                                var fInfo = !string.IsNullOrEmpty(target) ? target : "";
                                tempIcon = fInfo.ToString();
                            }
                            index = Convert.ToInt32(icon.Substring(icon.IndexOf(",") + 1));
                        }

                        var windowStyleAttr = shortcutElement.Attribute("wnd_style");
                        var showCmd = ShortCutShowCmd.msiShowCmdNormal;
                        if (windowStyleAttr != null)
                        {
                            // Only wnd_style '3' (maximized) and '7' (minimized) change the show
                            // command. Any other value, or a missing attribute, keeps the normal
                            // show command.
                            switch (windowStyleAttr.Value)
                            {
                                case "3":
                                    showCmd = ShortCutShowCmd.msiShowCmdMaximized;
                                    break;
                                case "7":
                                    showCmd = ShortCutShowCmd.msiShowCmdMinimized;
                                    break;
                                default:
                                    break;
                            }
                        }

                        // Name is read from the file element's name attribute, and every record
                        // from this parser is tagged with the strategy 'MsiGenerator'.
                        var currentShortcut = new ShortCutInfo()
                        {
                            Name = file.Attribute("name").Value,
                            ExeName = exeName,
                            Directory = folderPath,
                            Icon = tempIcon,
                            IconIndex = index,
                            Strategy = "MsiGenerator",
                            ExePath = exePath,
                            Arguments = arguments,
                            IsAdv = isAdv,
                            WorkingDirectory = workingDirectory,
                            ShowCmd = showCmd
                        };

                        // Copies the parent element's directory attributes. FullPath,
                        // Directory_id, Directory_Parent and DefaultDir are read directly, and the
                        // optional ones default to empty strings. PerUser is true for any value
                        // but '0'. CompAttr defaults to '0' and is parsed as a 16-bit integer, so
                        // non-numeric text throws.
                        currentShortcut.DirInfo = new DirInfo()
                        {
                            Path = file.Parent.Attribute("FullPath").Value,
                            DirectoryId = file.Parent.Attribute("Directory_id").Value,
                            DirectoryParent = file.Parent.Attribute("Directory_Parent").Value,
                            DefDir = file.Parent.Attribute("DefaultDir").Value,
                            PerUser = (file.Parent.Attribute("PerUser") != null && file.Parent.Attribute("PerUser").Value != "0") ? true : false,
                            ShortDirName = file.Parent.Attribute("ShortDirName") == null ? "" : file.Parent.Attribute("ShortDirName").Value,
                            PropertyName = file.Parent.Attribute("PropertyName") == null ? "" : file.Parent.Attribute("PropertyName").Value,
                            PropertyValue = file.Parent.Attribute("PropertyValue") == null ? "" : file.Parent.Attribute("PropertyValue").Value,
                            CompAttr = Convert.ToInt16(file.Parent.Attribute("CompAttr") == null ? "0" : file.Parent.Attribute("CompAttr").Value),
                            DirCustomAction = new CustomActionStruct
                            {
                                Action = file.Parent.Attribute("CA_Action") == null ? "" : file.Parent.Attribute("CA_Action").Value,
                                Type = file.Parent.Attribute("CA_Type") == null ? "" : file.Parent.Attribute("CA_Type").Value,
                                Source = file.Parent.Attribute("CA_Source") == null ? "" : file.Parent.Attribute("CA_Source").Value,
                                Target = file.Parent.Attribute("CA_Target") == null ? "" : file.Parent.Attribute("CA_Target").Value,
                                Condition = file.Parent.Attribute("CA_Condition") == null ? "" : file.Parent.Attribute("CA_Condition").Value,
                                Sequence = file.Parent.Attribute("CA_Sequence") == null ? "" : file.Parent.Attribute("CA_Sequence").Value
                            },
                            Files = null
                        };

                        currentShortcut.ExtraxtedIconPath = extraxtedIconPath;

                        shortcuts.Add(currentShortcut);

                    }
                }
            }

            if (shortcuts.Any())
            {
                Shortcuts = shortcuts;
            }

            // InstallDirSet reads the Shortcuts just published, so it must follow the loop. It
            // returns the id of the directory chosen for INSTALLDIR, or empty or null when none
            // was chosen. Only a non-empty id triggers rewriting the shortcut arguments.
            var replacedDirId = InstallDirSet();
            if (!string.IsNullOrEmpty(replacedDirId))
            {
                ReplaceInstallDir(replacedDirId);
            }
            // Once a Directory record carries the INSTALLDIR id and is not marked for update,
            // INSTALLDIR is written as SecureCustomProperties. This happens only when that
            // property is absent, so an existing value is kept unchanged.
            if (DB.Directory.Values.Any(record => record.PersistAction != RecordAction.Update && record.DirectoryId == Identifier.INSTALLDIR))
            {
                if (!DB.Property.ContainsKey("SecureCustomProperties"))
                {
                    DB.Property.AddRecord("SecureCustomProperties", (string)Identifier.INSTALLDIR);
                }
            }
        }

        /// <summary>
        /// Replaces every '[oldValue]' token in each shortcut's Arguments with '[INSTALLDIR]' using
        /// an ordinal, case-sensitive match. For example, oldValue 'APPDIR' turns '[APPDIR]cfg.ini'
        /// into '[INSTALLDIR]cfg.ini'. Text without the token is kept, and the updated shortcuts
        /// are stored in a new list assigned to Shortcuts.
        /// </summary>
        private void ReplaceInstallDir(string oldValue)
        {
            if (Shortcuts != null)
            {
                var updatedShortcuts = new List<ShortCutInfo>();
                for (int i = 0; i < Shortcuts.Count(); i++)
                {
                    var shortcut = Shortcuts.ElementAt(i);
                    string args = string.Empty;
                    if (shortcut.Arguments.IndexOf($"[{oldValue}]") != -1)
                    {
                        args = shortcut.Arguments.Replace($"[{oldValue}]", $"[INSTALLDIR]");
                    }
                    else
                    {
                        args = shortcut.Arguments;
                    }

                    shortcut.Arguments = args;
                    updatedShortcuts.Add(shortcut);
                }

                Shortcuts = updatedShortcuts;
            }

        }

        /// <summary>
        /// Chooses the directory that becomes INSTALLDIR and applies it through the private
        /// overload. It returns empty at once when INSTALLDIR is already a Directory key or the
        /// package type is Mst. Interactive mode uses the configured InstallDir path. Silent mode
        /// tries, in order: shortcut executables known to the File table, the shortest shortcut
        /// folder, the largest exe in the File table, and finally the largest file or the first
        /// plain directory.
        /// </summary>
        public string InstallDirSet()
        {
            if (DB.Directory.ContainsKey(Identifier.INSTALLDIR))
                return string.Empty;

            //do not add link to install dir - only at upgrade
            if (GeneralConfiguration.PackageType == PackageType.Mst)
                return string.Empty;

            if (!GeneralConfiguration.IsSilenceMode)
            {
                if (string.IsNullOrEmpty(GeneralConfiguration.InstallDir))
                    return string.Empty;

                // Interactive mode matches the configured InstallDir against each Directory
                // record's Path, ignoring case. A missing setting or no match returns empty and
                // leaves every table unchanged.
                var dir = DB.Directory.Values.FirstOrDefault(record => record.Path.Equals(GeneralConfiguration.InstallDir, StringComparison.InvariantCultureIgnoreCase));
                if (dir == null)
                    return string.Empty;

                // The id text is captured before the overload may re-key the record as INSTALLDIR,
                // so the caller still gets the old id to replace in shortcut arguments.
                var replaceOldInstallDir = dir.DirectoryId.ToString();

                InstallDirSet(dir.DirectoryId);

                return replaceOldInstallDir;
            }

            bool foundNewInstallDir = false;
            string replacedDirId = null;
            var fileswithShortcuts = new List<FileRecord>();

            if (Shortcuts != null)
            {
                // Step one: shortcuts whose ExeName ends in '.exe' (any case) and whose name is a
                // key in the File table become candidates.
                foreach (var shortcut in Shortcuts.Where(shortcut =>
                    !string.IsNullOrEmpty(shortcut.ExeName) && shortcut.ExeName.ToLower().EndsWith(".exe")))
                {
                    Identifier directoryId = null;

                    var exeDir = shortcut.ExePath.ToLower();
                    var keyIdExe = new Identifier(shortcut.ExeName, false);
                    if (DB.File.ContainsKey(keyIdExe))
                    {
                        // The folder match compares lowercased paths. When a folder matches, the
                        // file is kept only if its SetPath lies in that folder. When no folder
                        // matches, the file is kept anyway.
                        var directoryIds = DB.Directory.Values.Where(dir => DB.Directory.GetPath(dir.DirectoryId).ToLower().CompareTo(exeDir) == 0);
                        if (directoryIds != null && directoryIds.Count() > 0)
                        {
                            directoryId = directoryIds.FirstOrDefault().DirectoryId;
                        }

                        if (directoryId != null)
                        {
                            var fileSetPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(DB.File[keyIdExe].SetPath).ToLower();
                            if (DB.Directory.GetPath(directoryId).ToLower().CompareTo(fileSetPath) == 0)
                            {
                                fileswithShortcuts.Add(DB.File[keyIdExe]);
                            }
                        }
                        else
                        {
                            fileswithShortcuts.Add(DB.File[keyIdExe]);
                        }
                    }
                }

                // Among the candidates the largest FileSize wins. On a tie the earliest candidate
                // is kept, because the comparison is strict.
                if (fileswithShortcuts.Count > 0)
                {
                    FileRecord fileWithMaxSize = null;
                    foreach (FileRecord file in fileswithShortcuts)
                    {
                        if (fileWithMaxSize == null)
                        {
                            fileWithMaxSize = file;
                        }
                        else
                        {
                            if (file.FileSize > fileWithMaxSize.FileSize)
                            {
                                fileWithMaxSize = file;
                            }
                        }
                    }

                    if (fileWithMaxSize != null)
                    {
                        // The winning file's directory is found through its Component. A directory
                        // named 'bin' or 'binn' (any case) is replaced by its parent, so a run.exe
                        // under 'C:\App\bin' makes 'C:\App' the install folder.
                        var dirRec = DB.Directory[DB.Component[fileWithMaxSize.Component_].Directory];
                        var dirName = dirRec.DirRealName.ToLower();
                        if (dirName.CompareTo("bin") == 0 || dirName.CompareTo("binn") == 0)
                        {
                            dirRec = DB.Directory.Values.Where(dd => dd.DirectoryId == dirRec.Directory_Parent).FirstOrDefault();
                        }
                        replacedDirId = dirRec.DirectoryId.ToString();
                        // The overload is called only when no Directory record already carries the
                        // INSTALLDIR id, but the chosen id is returned either way for argument
                        // replacement.
                        var folder = DB.Directory.Values.FirstOrDefault(directory => directory.DirectoryId == Identifier.INSTALLDIR);
                        if (folder == null)
                        {
                            InstallDirSet(dirRec.DirectoryId);
                        }

                        fileswithShortcuts.Clear();
                        foundNewInstallDir = true;
                    }
                }


                // Step two, used when no candidate exe was found: collect the directory matching
                // each shortcut's ExePath and keep the one with the shortest Path. Ties go to the
                // first, so 'C:\App' beats 'C:\App\tools'. The same bin or binn lift to the parent
                // applies.
                if (!foundNewInstallDir)
                {
                    var directories = new List<DirectoryRecord>();
                    foreach (ShortCutInfo shortcut in Shortcuts.Where(sht => !string.IsNullOrEmpty(sht.ExePath)))
                    {
                        var exeDir = shortcut.ExePath.ToLower();

                        var directoryIds = DB.Directory.Values.Where(dir => DB.Directory.GetPath(dir.DirectoryId).ToLower().CompareTo(exeDir) == 0);
                        if (directoryIds != null && directoryIds.Count() > 0)
                        {
                            directories.Add(DB.Directory[directoryIds.FirstOrDefault().DirectoryId]);
                        }
                    }

                    DirectoryRecord minDir = null;
                    foreach (var dir in directories)
                    {
                        if (minDir == null)
                        {
                            minDir = dir;
                        }
                        else
                        {

                            if (dir.Path.Length < minDir.Path.Length)
                            {
                                minDir = dir;
                            }
                        }
                    }

                    if (minDir != null)
                    {
                        var dirName = minDir.DirRealName.ToLower();
                        if (dirName.CompareTo("bin") == 0 || dirName.CompareTo("binn") == 0)
                        {
                            minDir = DB.Directory.Values.Where(dd => dd.DirectoryId == minDir.Directory_Parent).FirstOrDefault();
                        }
                        replacedDirId = minDir.DirectoryId.ToString();
                        var folder = DB.Directory.Values.FirstOrDefault(directory => directory.DirectoryId == Identifier.INSTALLDIR);
                        if (folder == null)
                            InstallDirSet(minDir.DirectoryId);
                        directories.Clear();
                        foundNewInstallDir = true;
                    }
                }
            }


            var countExes = 0;
            if (!foundNewInstallDir)
            {
                // Step three: with no shortcut-based choice, the largest file whose SetPath ends
                // in '.exe' across the whole File table decides. A bin or binn folder is again
                // lifted to its parent.
                var allExes = DB.File.Values.Where(fl => fl.SetPath.ToLower().EndsWith(".exe"));

                if (allExes != null)
                {
                    countExes = allExes.Count();
                    if (countExes > 0)
                    {
                        FileRecord largestExe = DB.File.Values.Where(fl => fl.FileSize == allExes.Max(f => f.FileSize)).FirstOrDefault();
                        var largestExeDir = DB.Directory[DB.Component[largestExe.Component_].Directory];
                        var largestExeDirName = largestExeDir.DirRealName.ToLower();
                        if (largestExeDirName.CompareTo("bin") == 0 || largestExeDirName.CompareTo("binn") == 0)
                        {
                            largestExeDir = DB.Directory.Values.Where(dd => dd.DirectoryId == largestExeDir.Directory_Parent).FirstOrDefault();
                        }
                        replacedDirId = largestExeDir.DirectoryId.ToString();
                        var folder = DB.Directory.Values.FirstOrDefault(directory => directory.DirectoryId == Identifier.INSTALLDIR);
                        if (folder == null)
                            InstallDirSet(largestExeDir.DirectoryId);

                        foundNewInstallDir = true;
                    }
                }

            }

            // Any step that chose a directory returns its id here, without reaching the
            // last-resort search.
            if ((foundNewInstallDir) || (countExes != 0))
            {
                return replacedDirId;
            }


            // Last resort: use the directory of the largest file of any type. With an empty File
            // table, use the first Directory record with a non-empty Path that is neither IsMsiDir
            // nor ToRemove.
            var maxSizeFile = DB.File.Values.Where(fl => fl.FileSize == DB.File.Values.Max(f => f.FileSize)).FirstOrDefault();
            DirectoryRecord maxFileDir = null;
            if (maxSizeFile != null)
            {
                maxFileDir = DB.Directory[DB.Component[maxSizeFile.Component_].Directory];
            }
            else
            {
                maxFileDir = DB.Directory.Values.Where(dir => !string.IsNullOrEmpty(dir.Path) && !dir.IsMsiDir && !dir.ToRemove).FirstOrDefault();
            }

            if (maxFileDir != null)
            {
                var maxDirString = maxFileDir.DirRealName.ToLower();
                if (maxDirString.CompareTo("bin") == 0 || maxDirString.CompareTo("binn") == 0)
                {
                    maxFileDir = DB.Directory.Values.Where(dd => dd.DirectoryId == maxFileDir.Directory_Parent).FirstOrDefault();
                }

                // Unlike the earlier steps, this one returns the id only when it applied
                // INSTALLDIR itself. Otherwise the method returns null.
                var folder = DB.Directory.Values.FirstOrDefault(directory => directory.DirectoryId == Identifier.INSTALLDIR);
                if (folder == null)
                {
                    InstallDirSet(maxFileDir.DirectoryId);
                    return (string)maxFileDir.DirectoryId;
                }
            }
            return null;
        }

        /// <summary>
        /// Makes dir the INSTALLDIR in the DB tables. The Directory table itself is changed only
        /// when INSTALLDIR is not yet a key. After that, rows in Component, IniFile, CreateFolder,
        /// RemoveIniFile and RemoveFile that still point at dir are redirected.
        /// </summary>
        private static void InstallDirSet(Identifier dir)
        {
            {
                if (!DB.Directory.ContainsKey(Identifier.INSTALLDIR))
                {

                    // Children are reparented first, while dir is still a valid key, so none is
                    // left with a parent id that disappears when the record is re-keyed.
                    foreach (var record in DB.Directory.Values.Where(sv => sv.Directory_Parent == dir))
                    {
                        record.Directory_Parent = Identifier.INSTALLDIR;
                    }

                    // An IsMsiDir record is handed to the table's AddInstallDir with its id. Any
                    // other record is renamed to INSTALLDIR instead.
                    if (DB.Directory[dir].IsMsiDir)
                    {
                        DB.Directory.AddInstallDir(DB.Directory[dir].DirectoryId);
                    }
                    else
                    {
                        var olDirRecord = DB.Directory[dir];
                        olDirRecord.DirectoryId = Identifier.INSTALLDIR;

                        // The record is removed under its old key, dir, and re-added under its new
                        // id, because the table is keyed by directory id.
                        DB.Directory.Remove(dir);
                        DB.Directory.Add(olDirRecord.DirectoryId, olDirRecord);
                    }
                }


                // These redirections run even when INSTALLDIR already existed, so every reference
                // to dir moves to INSTALLDIR. Rows marked for deletion are left alone.
                foreach (var record in DB.Component.Values.Where(sv => sv.Directory == dir && sv.PersistAction != RecordAction.Delete))
                {
                    record.Directory = Identifier.INSTALLDIR;
                }


                foreach (var record in DB.IniFile.Values.Where(sv => sv.DirProperty == dir && sv.PersistAction != RecordAction.Delete))
                {
                    record.DirProperty = Identifier.INSTALLDIR;
                }

                foreach (var record in DB.CreateFolder.Values.Where(sv => sv.Directory == dir && sv.PersistAction != RecordAction.Delete))
                {
                    record.Directory = Identifier.INSTALLDIR;
                }

                foreach (var record in DB.RemoveIniFile.Values.Where(sv => sv.DirProperty == dir && sv.PersistAction != RecordAction.Delete))
                {
                    record.DirProperty = Identifier.INSTALLDIR;
                }

                foreach (var record in DB.RemoveFile.Values.Where(sv => sv.DirProperty == dir && sv.PersistAction != RecordAction.Delete))
                {
                    record.DirProperty = Identifier.INSTALLDIR;
                }
            }
        }
    }
}
