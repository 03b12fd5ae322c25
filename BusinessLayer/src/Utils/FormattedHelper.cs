/*
 * Rewrites literal strings into Windows Installer formatted-string references backed by the
 * in-memory DB tables. ParseString first tries to substitute configured app-setting values from
 * the diff XML. If that changes nothing, it escapes brackets, splits the text on ';', '|' (and
 * '[~]' for multi-strings) and passes each piece to ParseStringPart. ParseStringPart turns UNC
 * shares into properties and sends each drive-rooted sub-path to ParsePath, which resolves to a
 * File key ([#key]), a Directory id, a configured default directory built from the MSI template,
 * or a new Property. SuppressCrossReferences and SuppressedComponent are state shared between the
 * caller and ParsePath, and ParseString resets SuppressedComponent on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Core.Directory;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Utils.MachineConfiguration;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using ZetaLongPaths;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Holds the diff XML root and the machine's default directory list. Several methods read and
    /// add records in the global DB tables, so results depend on what earlier calls have added.
    /// </summary>
    internal class FormattedHelper
    {
        /// <summary>
        /// Stays null when the constructor's deserialization throws. ParsePath then skips the
        /// default-directory lookup.
        /// </summary>
        public MachineConfiguration.MachineConfiguration defaultDirList;

        /// <summary>
        /// Turns a literal '[' or ']' into the formatted-string escapes "[\[]" and "[\]]".
        /// </summary>
        private static readonly Regex replaceSquareBracers = new Regex(@"([\[\]])", RegexOptions.Compiled);
        private static readonly Regex replaceFigureBracesrs = new Regex(@"([\{\}])", RegexOptions.Compiled);
        /// <summary>
        /// ParsePath cuts a path at the first of these characters.
        /// </summary>
        private readonly char[] _illegalPathSymbols = { ',', '"', '*', '?', '<', '>' };
        /// <summary>
        /// ParseAppSettings reads the AppSettings element from this root.
        /// </summary>
        private XContainer _diffFileRoot;

        /// <summary>
        /// Converts a file reference into its directory reference plus file name. For example,
        /// "[#f1]" becomes "[INSTALLDIR]app.exe" when file f1 belongs to a component in INSTALLDIR
        /// and has the long name app.exe; the short name is used when the long name is empty.
        /// </summary>
        public string ReplaceLongFileNameLink(string formatedString)
        {
            Regex r = new Regex(@"(\[#[\S]*])");
            Match searchVal = r.Match(formatedString);
            if (searchVal.Success)
            {
                // Match yields the first [#...] token, and its one capture group holds the whole
                // token.
                for (int i = 1; i < searchVal.Groups.Count; i++)
                {
                    string s = searchVal.Groups[i].Value;
                    string ident = s.Replace("[#", string.Empty).Replace("]", string.Empty);
                    if (DB.File.ContainsKey(ident))
                    {
                        Identifier comp = DB.File[ident].Component_;
                        // The token is left as it is when the file has no component or the
                        // component has no directory.
                        if (comp != null && DB.Component.ContainsKey(comp) && DB.Component[comp].Directory != null)
                        {
                            string directory = "[" + (string)DB.Component[comp].Directory + "]" + (string.IsNullOrEmpty(DB.File[ident].FileName.Long) ? DB.File[ident].FileName.Short : DB.File[ident].FileName.Long);
                            formatedString = formatedString.Replace(s, directory);
                        }
                    }
                }
            }
            return formatedString;
        }

        public FormattedHelper(XContainer diffFileRoot)
        {
            SuppressCrossReferences = false;
            _diffFileRoot = diffFileRoot;
            try
            {
                var serializer = new TSerializer<MachineConfiguration.MachineConfiguration>();
                // First throws InvalidOperationException when no targetconfig element exists, so
                // the catch leaves defaultDirList null.
                defaultDirList = serializer.GetObjModel(diffFileRoot.Descendants("targetconfig").First());
            }
            catch (InvalidOperationException ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }
        }

        /// <summary>
        /// When true, ParsePath drops a file match whose component directory differs in per-user
        /// status from the isPerUser argument.
        /// </summary>
        public bool SuppressCrossReferences { get; set; }

        /// <summary>
        /// Set by ParsePath to the first component matched while suppression is on. Cleared at the
        /// start of each ParseString call.
        /// </summary>
        public Identifier SuppressedComponent { get; private set; }

        /// <summary>
        /// Returns the rewritten string. Through component it returns the component of a resolved
        /// part, or null when nothing resolved to a component.
        /// </summary>
        public string ParseString(string value, string appSetId, bool isPerUser, out Identifier component,
                                  bool isRegMultiString, bool isShared = true, bool is64 = false)
        {
            component = null;
            SuppressedComponent = null;

            var result = ParseAppSettings(value, appSetId);
            // A successful app-setting substitution wins, and path parsing is skipped entirely.
            if (!string.IsNullOrEmpty(result) && result != value) return result;

            // Escaping happens before splitting so literal brackets stay literal. Multi-strings
            // are left unescaped because their "[~]" separator must survive.
            result = RelaceReservedSymbols(value, isRegMultiString);

            var splitSymbols = new List<string> { ";", "|" };
            if (isRegMultiString) splitSymbols.Add("[~]");

            var parts = result.Split(splitSymbols.ToArray(), StringSplitOptions.None);

            foreach (var part in parts)
            {
                var workPart = part;
                Identifier partComponent;
                if (ParseStringPart(ref workPart, isPerUser, out partComponent, isShared, is64))
                {
                    // The first resolved part sets the component. A later part replaces it only
                    // when it adds the first "[#" file reference, since result still holds the
                    // text from before this replacement.
                    if (component == null || !result.Contains("[#") && workPart.Contains("[#"))
                        component = partComponent;
                    // Replace rewrites every copy of this part's text in result, not only this
                    // position.
                    result = result.Replace(part, workPart);
                }
            }

            return result;
        }

        /// <summary>
        /// Forces SuppressCrossReferences off and discards the component, treating the value as
        /// per-machine and not a multi-string.
        /// </summary>
        public string ParseString(string value, string appSetId)
        {
            SuppressCrossReferences = false;
            Identifier unusedVar;
            return ParseString(value, appSetId, false, out unusedVar, false);
        }

        private string ParseAppSettings(string value, string appSetId)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(appSetId)) return value;

            var result = value;
            var appSetIds = appSetId.Split(',');

            var appSettingsElement = _diffFileRoot.Element("AppSettings");
            if (appSettingsElement == null) return result;

            foreach (string id in appSetIds)
            {
                var appSetElement = appSettingsElement.Elements("AppSet").FirstOrDefault(element =>
                {
                    var attrId = element.Attribute("id");
                    return attrId != null && attrId.Value == id;
                });
                if (appSetElement == null) continue;

                var attrName = appSetElement.Attribute("name");
                var attrValue = appSetElement.Attribute("value");
                // Ids with no AppSet, or with an empty name or value, are skipped.
                if (attrName == null || attrValue == null || string.IsNullOrEmpty(attrName.Value) ||
                    string.IsNullOrEmpty(attrValue.Value)) continue;

                result = result.Replace(attrValue.Value, "[" + attrName.Value + "]");
            }

            return result;
        }

        /// <summary>
        /// "{a[b]}" first becomes "{a[\[]b[\]]}". Brackets now sit inside the braces, so the braces
        /// are escaped too, giving "[\{]a[\[]b[\]][\}]". Balanced braces that contain no brackets
        /// are kept.
        /// </summary>
        private static string RelaceReservedSymbols(string value, bool isRegMultiString)
        {
            if (isRegMultiString)
                return value;

            var result = replaceSquareBracers.Replace(value, @"[\$1]");
            if (!IsBracersCorrect(result))
                result = replaceFigureBracesrs.Replace(result, @"[\$1]");

            return result;
        }

        /// <summary>
        /// Walks the braces as a depth counter. It fails when the depth goes negative, when a
        /// forbidden character appears inside braces, or when the depth is not zero at the end.
        /// </summary>
        private static bool IsBracersCorrect(string input, char braceCharOpen = '{', char braceCharClose = '}',
                                             string forbiddenChars = "[]")
        {
            if (string.IsNullOrEmpty(input)) return true;
            if (!input.Contains(braceCharOpen) && !input.Contains(braceCharClose)) return true;

            int braceDeep = 0;

            foreach (char c in input)
            {
                if (c == braceCharOpen) braceDeep++;
                if (c == braceCharClose) braceDeep--;
                if (braceDeep > 0 && forbiddenChars.Contains(c)) return false;
                if (braceDeep < 0) return false;
            }

            return braceDeep == 0;
        }

        private string ParseNetworkShares(string path)
        {
            var result = path;
            // Matches "\\server" plus an optional tail that may contain further backslashes. The
            // server name excludes characters such as '_', ',', '[' and '+'.
            var regex = new Regex(@"\\\\[^<>:""/|\?\*\\,_\[\]\+\=]+(\\[^<>:""/|\?\*]+|\\)?",
                                  RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            var matches = regex.Matches(path);
            foreach (var match in matches)
            {
                var networkPath = match.ToString();
                // An existing property with exactly this value is reused.
                var networkPathRecord = DB.Property.Values.FirstOrDefault(x => x.Value == networkPath);
                if (networkPathRecord != null)
                {
                    result = result.Replace(networkPath, "[" + (string)networkPathRecord.Property + "]");
                }
                else
                {
                    // For example, "\\srv.local\share" yields "NET_SRVLOCALSHARE". Longer names
                    // are cut to 20 characters, then GetUniqueIdentifier picks the key actually
                    // stored.
                    var name = "NET_" + networkPath.Replace("\\", string.Empty).Replace(".", string.Empty).ToUpper();
                    if (name.Length > 20) name = name.Substring(0, 20);
                    var id = DB.Property.GetUniqueIdentifier(name);
                    name = DB.Property.AddRecord(id, networkPath).ToString();
                    result = result.Replace(networkPath, "[" + name + "]");
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true when a network share or any drive path was replaced. part then holds the
        /// rewritten text.
        /// </summary>
        private bool ParseStringPart(ref string part, bool isPerUser, out Identifier component, bool isShared, bool is64)
        {
            component = null;
            string property;
            bool parserd = false;
            int colonIndex;

            if (part.Contains(@"\\"))
            {
                var networkParsed = ParseNetworkShares(part);
                if (networkParsed != part)
                {
                    part = networkParsed;
                    parserd = true;
                }
            }

            // Walks every ":\" in part. colonIndex is stepped back to the drive letter, so the
            // next search starts just past the current ":\".
            for (colonIndex = IsContainDrive(part); colonIndex > 0; colonIndex = part.IndexOf(":\\", colonIndex + 2))
            {
                colonIndex--;
                char drive = part[colonIndex];
                if ((drive < 'A' || drive > 'Z') && (drive < 'a' || drive > 'z')) continue;

                // The sub-path runs to the end of part. ParsePath works out where the path itself
                // ends.
                var subPath = part.Substring(colonIndex);
                try
                {
                    Identifier partComponent;
                    if (ParsePath(subPath, isPerUser, out property, out partComponent, isShared, is64))
                    {
                        if (component == null || !part.Contains("[#") && property.Contains("[#"))
                            component = partComponent;
                        part = part.Replace(subPath, property);
                        parserd = true;
                    }
                }
                catch (ArgumentException)
                {
                    // Logs the failing sub-path, then rethrows to the caller.
                    Logger.Log(LogLevel.Trace, subPath);
                    throw;
                }
            }

            return parserd;
        }

        /// <summary>
        /// Returns the index of the first ":\" when it follows a lone drive letter, otherwise -1.
        /// For example, "C:\x" gives 1, "/p:C:\x" gives 4 and "AB:\x" gives -1.
        /// </summary>
        private int IsContainDrive(string path)
        {
            int colonIndex = path.IndexOf(":\\");
            if (colonIndex <= 0) return -1;
            if (colonIndex == 1 && char.IsLetter(path[0])) return 1;
            return colonIndex > 1 && !char.IsLetterOrDigit(path[colonIndex - 2]) ? colonIndex : -1;
        }

        /// <summary>
        /// On success, parsed is the path with its resolved prefix replaced by "[#key]",
        /// "[DirectoryId]" or "[Property]". It returns false when the text is not drive-rooted,
        /// becomes empty after cutting, or cannot take a fallback property.
        /// </summary>
        private bool ParsePath(string path, bool isPerUser, out string parsed, out Identifier component, bool isShared, bool is64)
        {
            component = null;
            parsed = path;
            bool isUnixPath = false;

            string result = string.Empty;
            string workString = path.Trim();
            if (string.IsNullOrEmpty(workString)) return false;

            // for unix style path
            if (workString.IndexOf(":/") == 1) isUnixPath = true;
            else if (workString.IndexOf(":\\") != 1) return false;

            // The path ends at the earliest '/' (Windows paths only), " -" or illegal symbol. For
            // example, "C:\tool\a.exe /q" is cut to "C:\tool\a.exe".
            int cutPos = workString.Length;
            if (!isUnixPath)
                cutPos = CalculateCutPos(cutPos, workString.IndexOf("/"));
            cutPos = CalculateCutPos(cutPos, workString.IndexOf(@" -"));
            cutPos = CalculateCutPos(cutPos, workString.IndexOfAny(_illegalPathSymbols));

            // A colon after the drive ends the path. For "C:\app D:\data", the second colon sits
            // at 8 and steps back to 7, so the path cut is "C:\app".
            int colon = workString.IndexOf(':', 2);
            if (colon != -1)
            {
                if (colon != workString.Length - 1 || workString[colon] == '\\' || workString[colon] == '/') colon--;
                cutPos = CalculateCutPos(cutPos, colon);
            }

            workString = workString.Substring(0, cutPos).Trim();
            if (string.IsNullOrEmpty(workString)) return false;

            bool result_found = false;
            // Undoes the bracket escapes so the file system checks see real names.
            workString = workString.Replace("[\\[]", "[").Replace("[\\]]", "]");
            var tmpInfo = new ZlpFileInfo(workString);
            var tmpDirectory = new ZlpDirectoryInfo(workString);
            bool workString_isFilePath = tmpInfo.Exists;
            // An existing file also counts as a directory path, so the file search below runs for
            // existing files and for paths that do not exist.
            bool workString_isDirectoryPath = workString_isFilePath || tmpDirectory.Exists;

            if (workString_isFilePath || !workString_isDirectoryPath)
            {
                if (!isUnixPath)
                {
                    // Check if file exist
                    List<string> filesSet = new List<string>();
                    // Lower-cased parent folder without a trailing backslash, compared later
                    // against each record's SetPath directory.
                    string folderPath = workString.Substring(0, workString.LastIndexOf('\\') + 1).ToLower();
                    folderPath = folderPath.TrimEnd('\\').Replace(@"\\", @"\");
                    if (workString_isDirectoryPath)
                    {
                        filesSet.Add(tmpInfo.Name);
                        folderPath = tmpInfo.Directory.FullName.ToLower();
                    }
                    else
                    {
                        // For a missing file, the loop drops the last space-separated word each
                        // round and probes the shorter name. It stops at the first name that
                        // exists or when no space is left, keeping every tried name as a
                        // candidate.
                        string tmp = workString.Substring(workString.LastIndexOf('\\') + 1);
                        filesSet.Add(tmp);
                        if (tmp.LastIndexOf(' ') != -1)
                        {
                            do
                            {
                                tmp = tmp.Substring(0, tmp.LastIndexOf(' '));
                                tmpInfo = new ZlpFileInfo(folderPath + tmp);
                                workString_isFilePath = tmpInfo.Exists;
                                if (workString_isFilePath)
                                    folderPath = tmpInfo.Directory.FullName.ToLower();
                                filesSet.Add(tmp);
                            }
                            while (!workString_isFilePath && tmp.LastIndexOf(' ') > -1);
                        }
                        if (workString_isFilePath)
                        {
                            // When a probe succeeded, only that last name stays a candidate.
                            string data = filesSet[filesSet.Count - 1];
                            filesSet.Clear();
                            filesSet.Add(data);
                        }
                    }
                    foreach (string file in filesSet)
                    {
                        string fileLow = file.ToLower();
                        // Matches File rows by short or long name, ignoring case. The query is
                        // deferred, so Any and First below run it again.
                        var records = from row in DB.File.Values
                                      let fileName = row.FileName.Short ?? string.Empty
                                      let fileLongName = row.FileName.Long ?? string.Empty
                                      where !string.IsNullOrEmpty(fileName) &&
                                              fileName.Equals(fileLow, StringComparison.InvariantCultureIgnoreCase) ||
                                            !string.IsNullOrEmpty(fileLongName) &&
                                              fileLongName.Equals(fileLow, StringComparison.InvariantCultureIgnoreCase)
                                      select row;
                        foreach (FileRecord row in records)
                        {
                            // A row in the same folder is preferred.
                            if (ZlpPathHelper.GetDirectoryPathNameFromFilePath(row.SetPath).Equals(folderPath, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // second condition needs for avoid crossreference to different components from [AppDataFolder], [DesktopFolder] folders
                                if (isShared || row.IsX64 == is64)
                                {
                                    result_found = true;
                                    result = "#" + row.File;
                                    component = row.Component_;
                                    break;
                                }
                            }
                        }

                        if (!result_found)
                        {
                            // Otherwise the first name match of the right bitness is taken from
                            // any folder.
                            if (records.Any(record => isShared || record.IsX64 == is64))
                            {
                                var row = records.First(record => isShared || record.IsX64 == is64);
                                component = row.Component_;
                                result_found = true;
                                result = "#" + row.File;
                            }
                        }

                        if (result_found)
                        {
                            if (SuppressCrossReferences)
                            {
                                if (SuppressedComponent == null)
                                    SuppressedComponent = component;
                                // A match whose per-user status differs from isPerUser is
                                // rejected. The loop then stops, and the directory search takes
                                // over.
                                if (isPerUser && !DB.Directory.IsPerUser(DB.Component[component].Directory) ||
                                    !isPerUser && DB.Directory.IsPerUser(DB.Component[component].Directory))
                                {
                                    result_found = false;
                                }
                            }

                            if (!result_found) break;

                            // Trims workString to end at the file name, so trailing arguments stay
                            // outside the replacement.
                            workString = workString.Substring(0, workString.LastIndexOf(file) + file.Length);
                            break;
                        }
                    }
                }
            }

            // Climbs from the path, or from its parent when the path is not an existing directory,
            // one level per round. deep counts the levels climbed.
            if (!result_found && !isUnixPath)
            {
                string searchString = workString;
                int deep = 0;
                bool hasBackSlash = false;
                if (!tmpDirectory.Exists)
                {
                    searchString = searchString.Substring(0, searchString.LastIndexOf('\\') + 1);
                    deep++;
                }

                do
                {
                    bool forBreakValue = false;

                    // A bare drive gets its backslash and makes this the last round.
                    if (searchString.EndsWith(":"))
                    {
                        searchString += @"\";
                        hasBackSlash = true;
                    }

                    tmpDirectory = new ZlpDirectoryInfo(searchString);
                    var dirRecord = DB.Directory.Values.FirstOrDefault(dir => dir.Path != null && searchString.Equals(dir.Path + "\\", StringComparison.InvariantCultureIgnoreCase));

                    if (dirRecord != null)
                    {
                        // Components in the directory matching the bitness (any bitness when
                        // shared). The first whose key does not end in .dll or .ocx is preferred,
                        // else the first one.
                        var componenets = DB.Component.Values.Where(comp => comp.Directory == dirRecord.DirectoryId && (isShared || comp.Attributes.HasFlag(ComponentAttributes.Is64Bit) == is64));
                        var componentRecord = componenets.FirstOrDefault();

                        foreach (var candidate in componenets)
                        {
                            if (!candidate.Component.ToString().ToLower().EndsWith(".dll") && !candidate.Component.ToString().ToLower().EndsWith(".ocx"))
                            {
                                componentRecord = candidate;
                                break;
                            }
                        }

                        component = componentRecord == null ? null : componentRecord.Component;
                        // Steps back deep backslashes so workString ends at the matched directory.
                        // For "C:\app\bin\x.exe" with deep 1, cutPos is 10, giving "C:\app\bin\"
                        // and the result "[BINDIR]x.exe".
                        cutPos = workString.Length;
                        for (int i = deep; i > 0; i--)
                            cutPos = workString.LastIndexOf('\\', cutPos - 1);
                        if (cutPos == workString.Length) cutPos--;
                        workString = workString.Substring(0, cutPos + 1);
                        result = dirRecord.DirectoryId.ToString();
                        result_found = true;
                        break;
                    }

                    if (defaultDirList != null)
                    {
                        // A configured directory counts only if its DirId also appears as a
                        // Directory_id in the MSI template.
                        MachineDirectory defaultPath = defaultDirList.CustomDirectories.Find(defdir => defdir.FullPath.ToLower() + "\\" == searchString.ToLower());
                        if (defaultPath != null)
                        {
                            var templateDirs = SystemData.MsiTemplate.Descendants("msi_dir");
                            foreach (XElement templateDir in templateDirs)
                            {
                                if (templateDir.Attribute("Directory_id").Value.ToLower() == defaultPath.DirId.ToLower())
                                {
                                    var id = new Identifier(defaultPath.DirId, false);
                                    if (!DB.Directory.ContainsKey(id)) //add directory if not exist in DB
                                    {
                                        string parentDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(defaultPath.FullPath + "\\");
                                        string realDefault = parentDir.Substring(parentDir.LastIndexOf("\\") + 1);
                                        // Adds the directory with its template parent and
                                        // DefaultDir, its configured full path and its last path
                                        // segment.
                                        DB.Directory.Add(id, new DirectoryRecord(id, new Identifier(templateDir.Attribute("Directory_Parent").Value, false), new DefaultDir(templateDir.Attribute("DefaultDir").Value, true), defaultPath.FullPath, isPerUser, realDefault, true));
                                    }
                                    string dirParent = templateDir.Attribute("Directory_Parent").Value;
                                    // Stops when the parent is present, empty, or no configured
                                    // template folder matches it.
                                    while (!DB.Directory.ContainsKey(new Identifier(dirParent, false)))
                                    {
                                        if (string.IsNullOrEmpty(dirParent)) break;
                                        string prevParent = dirParent;
                                        MachineDirectory defaultParentPath = defaultDirList.CustomDirectories.Find(defdir => defdir.DirId.ToLower() == dirParent.ToLower());
                                        if (defaultParentPath != null)
                                        {
                                            foreach (XElement parentTemplateDir in templateDirs)
                                            {
                                                if (parentTemplateDir.Attribute("Directory_id").Value.ToLower() == dirParent.ToLower())
                                                {
                                                    string parentDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(defaultParentPath.FullPath + "\\");
                                                    string realDefault = string.Empty;
                                                    if (parentDir != null)
                                                    {
                                                        realDefault = parentDir.Substring(parentDir.LastIndexOf("\\") + 1);
                                                    }
                                                    DB.Directory.Add(new Identifier(dirParent, false), new DirectoryRecord(new Identifier(dirParent, false), string.IsNullOrEmpty(parentTemplateDir.Attribute("Directory_Parent").Value) ? Identifier.NULL : new Identifier(parentTemplateDir.Attribute("Directory_Parent").Value, false), new DefaultDir(parentTemplateDir.Attribute("DefaultDir").Value, true), defaultParentPath.FullPath, isPerUser, realDefault, true));
                                                    dirParent = parentTemplateDir.Attribute("Directory_Parent").Value;
                                                    break;
                                                }
                                            }
                                        }
                                        // Stops when this round added no parent.
                                        if (dirParent == prevParent) break;
                                    }
                                    result_found = true;
                                    forBreakValue = true;
                                    // searchString keeps its trailing backslash, so the whole
                                    // directory prefix is replaced.
                                    workString = searchString;
                                    result = id.ToString();
                                    break;
                                }
                            }
                        }
                    }

                    if (forBreakValue) break;

                    // Moves one level up by dropping the trailing backslash and cutting after the
                    // previous one. With no backslash left, the climb ends.
                    var backslashPosition = searchString.Substring(0, searchString.Length - 1).LastIndexOf('\\');
                    if (backslashPosition == -1) break;
                    searchString = searchString.Substring(0, backslashPosition + 1);
                    deep++;
                }
                while (!hasBackSlash);
            }

            if (!result_found)
            {
                // Without the Properties transform option, the path counts as handled and stays
                // unchanged.
                if (!DB.IsOptionApplied(TransformUpdate.Properties))
                {
                    parsed = path;
                    return true;
                }

                int delimiterPos;
                int previousDelimiterPos;
                if (!isUnixPath)
                {
                    // Keeps the text through the last separator, which must lie past index 4;
                    // otherwise no fallback is made.
                    if (((delimiterPos = workString.LastIndexOf('\\')) > 4))
                    {
                        workString = workString.Substring(0, delimiterPos + 1);
                        previousDelimiterPos = workString.LastIndexOf('\\', delimiterPos - 1);
                    }
                    else return false;
                }
                else
                {
                    if (((delimiterPos = workString.LastIndexOf('/')) > 4))
                    {
                        workString = workString.Substring(0, delimiterPos + 1);
                        previousDelimiterPos = workString.LastIndexOf('/', delimiterPos - 1);
                    }
                    else return false;
                }

                if ((delimiterPos - previousDelimiterPos) < 1) return false;
                // The last folder name seeds the property name. For "D:\data\logs\x.txt", the
                // folder is "logs" and the value is "D:\data\logs\".
                result = workString.Substring(previousDelimiterPos + 1, delimiterPos - previousDelimiterPos - 1);

                // A property with the same value, ignoring case, is reused; otherwise a new one is
                // added.
                var values = DB.Property.Values.Where(val => val.Value.ToLower().CompareTo(workString.ToLower()) == 0);
                if (values.Any()) result = values.First().Property.ToString();
                else result = DB.Property.AddRecord(DB.Property.GetUniqueIdentifier(result), workString).ToString();
            }

            // Re-escapes brackets so workString matches the escaped text held in parsed.
            workString = replaceSquareBracers.Replace(workString, @"[\$1]");
            if(workString.Length != 0)
                parsed = parsed.Replace(workString, "[" + result + "]");

            return true;
        }

        /// <summary>
        /// Keeps the smaller position and ignores -1: (20, 7) gives 7, and (7, -1) gives 7.
        /// </summary>
        private static int CalculateCutPos(int cutPos, int newCutPos)
        {
            return newCutPos == -1 || newCutPos >= cutPos ? cutPos : newCutPos;
        }
    }
}
