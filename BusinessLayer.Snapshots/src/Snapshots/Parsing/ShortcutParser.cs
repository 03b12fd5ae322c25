/*
 * Post-processes a snapshot diff XML in place, adding details that a plain change state cannot
 * express. ParseMultistringAppended marks registry values whose new text contains the old text as
 * appended. ParseShortcuts works out the full path of each non-deleted lnk entry, sends all of
 * them to MsiShortcutTool in one batch, and writes the target, icon, arguments and options under
 * each element. ParseAppendedFile and ParseIniFile compare the old and new copies of text files,
 * using GetParseFileParameters to find both paths. Each element's si attribute carries its change
 * state, and each parser records its outcome in a parsed attribute, plus app, appended or incl
 * where they apply.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BusinessLayer.Common.Utils;
using BusinessLayer.Snapshots.ExternalTools.ShortcutTool;
using BusinessLayer.Utils;
using VALVINEX.Common.Logging;
using ZetaLongPaths;
using ExternalShortcutTool = BusinessLayer.Snapshots.ExternalTools.ShortcutTool;

namespace BusinessLayer.Snapshots.Snapshots.Parsing
{
    public class ShortcutParser
    {
        /// <summary>
        /// Handles value elements with type 7, si 3 and no cs of 1. When the new text contains the
        /// old text, the entry becomes an append: app is set to 2 if the old text is a prefix and
        /// to 1 otherwise, si is set to 4, and an appended child holds the difference.
        /// </summary>
        public static void ParseMultistringAppended(XDocument diffFile)
        {
            foreach (XElement updateElem in diffFile.Root.Descendants("value").Where(reg =>
            {
                XAttribute type = reg.Attribute("type");
                XAttribute state = reg.Attribute("si");
                XAttribute visibility = reg.Attribute("cs");
                return type != null && type.Value.CompareTo("7") == 0 && state != null &&
                       state.Value.CompareTo("3") == 0 && (visibility == null || visibility.Value.CompareTo("1") != 0);
            }))
            {
                XElement origin = updateElem.Element("origin");
                if (origin != null)
                {
                    var originEncoded = origin.Attribute("enc") != null && origin.Attribute("enc").Value.CompareTo("1") == 0;
                    var updateEncoded = updateElem.Attribute("enc") != null && updateElem.Attribute("enc").Value.CompareTo("1") == 0;
                    string originValue = origin.Value;
                    // Joins only the element's own text nodes, which leaves out the text inside
                    // the origin child and inside any appended child.
                    string updateValue = string.Join(string.Empty, updateElem.Nodes().OfType<XText>());

                    if (originEncoded)
                    {
                        // A value that fails to decode comes back empty, so the emptiness check
                        // below then skips this element.
                        originValue = FromBase64ToUnicode(originValue, "val0");
                    }

                    if (updateEncoded)
                    {
                        updateValue = FromBase64ToUnicode(updateValue, "val1");
                    }

                    if (!string.IsNullOrEmpty(originValue) &&
                        !string.IsNullOrEmpty(updateValue) &&
                        updateValue.Contains(originValue))
                    {
                        updateElem.SetAttributeValue("app", updateValue.StartsWith(originValue) ? 2 : 1);
                        updateElem.SetAttributeValue("si", 4); // modified

                        // Replace removes every occurrence of the old text, not just one. For
                        // example, old "ab" and new "abXab" leave "X", and old "B" with new "AB"
                        // leaves "A" with app 1.
                        string appendedValue = updateValue.Replace(originValue, string.Empty);
                        string appendedValueEncoded = FromUnicodeToBase64(appendedValue, "strDiff");

                        // The appended text is stored in Base64 only when the element's own value
                        // was, so that it matches the element's enc flag.
                        XElement appendedElement = new XElement("appended", updateEncoded ? appendedValueEncoded : appendedValue);
                        updateElem.Add(appendedElement);
                    }
                }
            }
        }

        /// <summary>
        /// Works in two passes. The first collects paths and sets parsed=0 on the candidates; after
        /// one batch call to the tool, the second attaches the results. shortcuts is enumerated
        /// twice, so it must yield the same elements both times.
        /// </summary>
        public static void ParseShortcuts(IEnumerable<XElement> shortcuts, ShortcutExclusionOptions exclusionOptions, string snapshotsDirName, string diffFileName)
        {
            var shortcutPaths = new List<string>();

            foreach (XElement shortcutElement in shortcuts)
            {
                XAttribute type = shortcutElement.Attribute("type");
                XAttribute state = shortcutElement.Attribute("si");

                // Only lnk entries whose si exists and is not 1 are collected.
                if (type != null && type.Value.CompareTo("lnk") == 0 &&
                    state != null && state.Value.CompareTo("1") != 0) // check if not deleted
                {
                    shortcutElement.SetAttributeValue("parsed", 0); // tmp set to zero, will be overridden if considered as inclusion / exclusion

                    string shortcutPath = string.Empty;
                    if (shortcutElement.Attribute("cp") != null) // centralized path if exists
                    {
                        shortcutPath = shortcutElement.Attribute("cp").Value;
                    }
                    else // construct shortcut path otherwise
                    {
                        // Joins the path attributes of the dir ancestors, outermost first and each
                        // without its trailing backslash, then adds the name. Dirs "C:\" and
                        // "Users" with name app.lnk give C:\Users\app.lnk. Every such ancestor
                        // needs a path attribute and the element needs a name attribute.
                        shortcutPath = ZlpPathHelper.Combine(string.Join("\\", shortcutElement.AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()),
                            shortcutElement.Attribute("name").Value);
                        // The stored cp is how the second pass finds this element's result.
                        shortcutElement.SetAttributeValue("cp", shortcutPath); // now convert relative path to a centralized path
                    }

                    shortcutPaths.Add(shortcutPath);
                }
            }

            // With no candidates, no icon folder is created and the tool is not run.
            if (shortcutPaths.Count == 0)
            {
                return;
            }

            string iconDirName = ZlpPathHelper.GetFileNameWithoutExtension(diffFileName) + "_icons";
            string diffFileDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(diffFileName);

            iconDirName = ZlpPathHelper.Combine(diffFileDir, iconDirName);

            if (!ZlpIOHelper.DirectoryExists(iconDirName)) //create icons folder
            {
                ZlpIOHelper.CreateDirectory(iconDirName);
            }

            string shortcutsDirName = ZlpPathHelper.Combine(snapshotsDirName, "shortcuts");
            MsiShortcutTool shortcutTool = new MsiShortcutTool();
            List<MsiShortcutTargetParseInfo> parseResults = shortcutTool.ParseShortcuts(shortcutPaths, shortcutsDirName, iconDirName);

            if (parseResults == null)
            {
                return;
            }

            foreach (XElement shortcutElement in shortcuts)
            {
                Logger.Log(LogLevel.Debug, string.Format("Parsing shortcut: {0}", shortcutElement));

                // Elements without cp were never sent to the tool.
                if (shortcutElement.Attribute("cp") == null)
                {
                    continue;
                }

                string shortcutPath = shortcutElement.Attribute("cp").Value;

                Logger.Log(LogLevel.Debug, "Shortcut path: " + shortcutPath);

                // Paths are matched case-insensitively through ToLower. A collected shortcut with
                // no result, or one with IsParsed false, keeps the parsed=0 set in the first pass.
                MsiShortcutTargetParseInfo parsedInfo = parseResults.Find(inf => inf.ShortcutPath.ToLower().CompareTo(shortcutPath.ToLower()) == 0);

                if (parsedInfo != null && parsedInfo.IsParsed)
                {
                    if (parsedInfo.IsLocal)
                    {
                        var commandLineArgument = parsedInfo.Arguments.Trim();

                        var arguments = new List<string>();
                        arguments = ParseShortcutArguments(commandLineArgument);

                        // Icon path rules: "lib.dll,3" is kept as is, and ",3" becomes the
                        // target followed by ",3". A path with no comma gets ",0" appended, and an
                        // empty one falls back to the target, so "" becomes "<target>,0".
                        string iconPath = parsedInfo.IconPath;
                        //IconPath without index "result" is incorrect (impossible to convert it)
                        if (iconPath.Contains(","))
                        {
                            if (string.IsNullOrEmpty(parsedInfo.IconPath.Substring(0, parsedInfo.IconPath.IndexOf(","))))
                            {
                                iconPath = parsedInfo.Target + parsedInfo.IconPath;
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(iconPath))
                            {
                                iconPath = parsedInfo.Target;
                            }

                            iconPath += ",0";
                        }

                        // xTarget gathers all details and is attached to the element only after
                        // its attributes and arguments are complete.
                        var xTarget = new XElement("shortcut", new XAttribute("target", parsedInfo.Target));

                        Helpers.ShortcutHelper.SetShortcutIncl(shortcutElement, parsedInfo.Target, exclusionOptions);

                        if (!string.IsNullOrEmpty(parsedInfo.Description))
                        {
                            xTarget.SetAttributeValue("descr", parsedInfo.Description);
                            Logger.Log(LogLevel.Debug, "Description: " + parsedInfo.Description);
                        }
                        if (!string.IsNullOrEmpty(parsedInfo.HotKey))
                        {
                            xTarget.SetAttributeValue("hot_key", parsedInfo.HotKey);
                            Logger.Log(LogLevel.Debug, "HotKey: " + parsedInfo.HotKey);
                        }
                        if (!string.IsNullOrEmpty(iconPath))
                        {
                            xTarget.SetAttributeValue("icon_path", iconPath);
                            Logger.Log(LogLevel.Debug, "IconPath: " + iconPath);
                        }
                        if (!string.IsNullOrEmpty(parsedInfo.WorkingDir))
                        {
                            xTarget.SetAttributeValue("work_dir", parsedInfo.WorkingDir);
                            Logger.Log(LogLevel.Debug, "WorkingDir: " + parsedInfo.WorkingDir);
                        }

                        Logger.Log(LogLevel.Debug, "WindowStyle: " + parsedInfo.WindowStyle);
                        ShortcutWindowStyle convertedWindowStyle = ShortcutWindowStyle.Normal;
                        // Enum.TryParse accepts both member names and numbers. On success the
                        // original string is written, not the parsed enum; on failure wnd_style
                        // falls back to Normal.
                        if (Enum.TryParse(parsedInfo.WindowStyle, out convertedWindowStyle))
                        {
                            xTarget.SetAttributeValue("wnd_style", parsedInfo.WindowStyle);
                            Logger.Log(LogLevel.Debug, string.Format("ConvertedWindowStyle: {0}", convertedWindowStyle));
                        }
                        else
                        {
                            xTarget.SetAttributeValue("wnd_style", ShortcutWindowStyle.Normal);
                            Logger.Log(LogLevel.Debug, "Failed to parse " + parsedInfo.WindowStyle + " as a valid ShortcutWindowStyle enum");
                        }

                        xTarget.SetAttributeValue("adv", parsedInfo.IsAdvertized);
                        Logger.Log(LogLevel.Debug, "IsAdvertized: " + parsedInfo.IsAdvertized);

                        if (!string.IsNullOrEmpty(parsedInfo.ExtractedIconPath))
                        {
                            // The extracted icon is recorded as a path relative to the diff file's
                            // folder, not as an absolute path.
                            string relativeIconPath = PathUtils.GetRelativePath(parsedInfo.ExtractedIconPath, diffFileDir);
                            xTarget.SetAttributeValue("icon_extracted", relativeIconPath);

                            Logger.Log(LogLevel.Debug, "icon_extracted: " + parsedInfo.ExtractedIconPath);
                        }

                        for (int i = 0; i < arguments.Count; i++)
                        {
                            var xArgument = new XElement("argument");
                            xArgument.Add(new XAttribute("pos", i + 1));
                            // pos counts from 1. A quoted argument is stored without its quotes
                            // and with quotes=1, so "C:\My Dir" is stored as C:\My Dir. Trim
                            // removes every leading and trailing quote character.
                            if (arguments[i].StartsWith("\"") && arguments[i].EndsWith("\""))
                            {
                                xArgument.Add(new XAttribute("value", arguments[i].Trim(new [] { '"' })), new XAttribute("quotes", 1));
                            }
                            else
                            {
                                xArgument.Add(new XAttribute("value", arguments[i]), new XAttribute("quotes", 0));
                            }

                            xTarget.Add(xArgument);
                        }

                        shortcutElement.Add(xTarget);
                        shortcutElement.SetAttributeValue("parsed", 1);
                    }
                    else
                    {
                        // A shortcut that is not local gets incl=0 and no shortcut child, and
                        // parsed stays 0.
                        shortcutElement.SetAttributeValue("incl", 0);
                    }
                }
            }
        }

        /// <summary>
        /// This method parses a full command line argument to a set of arguments
        /// </summary>
        /// <param name="commandLine">Command line based on which arguments are parsed</param>
        /// <returns>Arguments of command line</returns>
        public static List<string> ParseShortcutArguments(string commandLine)
        {
            // inQuotes is captured by the predicate and flips on each double quote, so a space
            // counts as a split point only outside quotes. In a "b c" d, the space inside "b c"
            // does not split. The state carries across calls, so the predicate depends on being
            // called once per character, in order. Each piece is then trimmed, doubled quotes
            // collapse to one, and empty pieces, such as those from repeated spaces, are dropped.
            bool inQuotes = false;

            return commandLine.Split(c =>
            {
                if (c == '\"')
                    inQuotes = !inQuotes;

                return !inQuotes && c == ' ';
            })
                   .Select(arg => arg.Trim().Replace("\"\"", "\""))
                   .Where(arg => !string.IsNullOrEmpty(arg)).ToList();
        }

        /// <summary>
        /// Handles app entries with si 3. If the new file differs from the old one only by text
        /// added at its start or end, the element is marked as appended and carries the added text;
        /// otherwise parsed ends as 0.
        /// </summary>
        public static void ParseAppendedFile(XElement element, string textFilesPath)
        {
            XAttribute type = element.Attribute("type");
            XAttribute state = element.Attribute("si");

            if (type != null && type.Value.CompareTo("app") == 0 && state != null && state.Value.CompareTo("3") == 0)
            {
                string pathNew;
                string pathOld;
                bool isNew;
                bool append = false;

                GetParseFileParameters(element, textFilesPath, out pathNew, out pathOld, out isNew);

                // When the file is new, or when CompareIniFiles returns true, no append check runs
                // and parsed ends as 0.
                if (!isNew && !IniFileParser.CompareIniFiles(pathOld, pathNew, element, "appendedFile"))
                {
                    XAttribute newSizeAttribute = element.Attribute("size");
                    XAttribute oldSizeAttribute = element.Attribute("size1");
                    try
                    {
                        // Only growth, meaning size greater than size1, is treated as a possible
                        // append. A non-numeric size throws, and the catch below turns that into
                        // no append.
                        if (newSizeAttribute != null && oldSizeAttribute != null && Convert.ToInt32(newSizeAttribute.Value) > Convert.ToInt32(oldSizeAttribute.Value))
                        {
                            string encType = "ansi";

                            // The file's attributes are reset to Normal while it is opened for
                            // read and write, then restored in finally even if the open fails.
                            var attr = ZlpIOHelper.GetFileAttributes(pathNew);
                            ZlpIOHelper.SetFileAttributes(pathNew, ZetaLongPaths.Native.FileAttributes.Normal);

                            try
                            {
                                if (IsUnicode(new FileStream(ZlpIOHelper.CreateFileHandle(pathNew, ZetaLongPaths.Native.CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite, ZetaLongPaths.Native.FileShare.Read), FileAccess.ReadWrite)))
                                {
                                    encType = "unicode";
                                }
                            }
                            finally
                            {
                                ZlpIOHelper.SetFileAttributes(pathNew, attr);
                            }

                            // ISO-8859-1 maps each byte to exactly one char, so both files are
                            // compared byte for byte whatever their real encoding. encType records
                            // which encoding the appended text is in.
                            string newContent = ZetaLongPaths.ZlpIOHelper.ReadAllText(pathNew, Encoding.GetEncoding("ISO-8859-1"));
                            string oldContent = ZetaLongPaths.ZlpIOHelper.ReadAllText(pathOld, Encoding.GetEncoding("ISO-8859-1"));

                            if (newContent.StartsWith(oldContent) || newContent.EndsWith(oldContent))
                            {
                                XElement xAppend = null;
                                // Old "x=1" and new "x=1y=2" give app 2 and appended "y=2". Old
                                // content that matches only at the end gives app 1.
                                element.SetAttributeValue("app", newContent.StartsWith(oldContent) ? 2 : 1);
                                element.SetAttributeValue("si", 4);

                                // The CDATA markers are part of the string content, so they are
                                // stored as ordinary element text and escaped on output like the
                                // rest of it.
                                xAppend = new XElement("appended",
                                    new XAttribute("type", encType),
                                    string.Format("<![CDATA[{0}]]>", newContent.Replace(oldContent, string.Empty)));

                                element.Add(xAppend);

                                append = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        append = false;
                    }
                }

                int parsed = append ? 1 : 0;
                element.SetAttributeValue("parsed", parsed);
            }
        }

        /// <summary>
        /// Handles ini entries whose si is not 1. A new file is compared against an empty old path,
        /// and parsed records whether CompareIniFiles returned true.
        /// </summary>
        public static void ParseIniFile(XElement element, string textFilesPath)
        {
            XAttribute type = element.Attribute("type");
            XAttribute state = element.Attribute("si");

            if (type != null && type.Value.CompareTo("ini") == 0 && state != null && state.Value.CompareTo("1") != 0)
            {
                string pathNew;
                string pathOld;
                bool isNew;

                GetParseFileParameters(element, textFilesPath, out pathNew, out pathOld, out isNew);

                //parsed default for _EXCLUDE_
                int parsed = isNew
                    ? (IniFileParser.CompareIniFiles(string.Empty, pathNew, element, "iniFile") ? 1 : 0)
                    : (IniFileParser.CompareIniFiles(pathOld, pathNew, element, "iniFile") ? 1 : 0);

                if (parsed == 0)
                {
                    element.SetAttributeValue("parsed", 0);
                    return;
                }

                //parsed inclusion
                element.SetAttributeValue("parsed", 1);
            }
        }

        /// <summary>
        /// Takes pathNew from cp, or else builds it from the dir ancestors as ParseShortcuts does
        /// and stores it back into cp. pathOld comes from cp1. isNew starts true for si 2 and is
        /// also set when cp1 is missing or equals pathNew; in those cases pathOld stays empty. The
        /// element must carry si.
        /// </summary>
        private static void GetParseFileParameters(XElement element, string textFilesPath, out string pathNew, out string pathOld, out bool isNew)
        {
            pathOld = string.Empty;
            isNew = element.Attribute("si").Value.CompareTo("2") == 0;

            if (element.Attribute("cp") != null) // centralized path if exists
            {
                pathNew = element.Attribute("cp").Value;
            }
            else // construct shortcut path otherwise
            {
                pathNew = ZlpPathHelper.Combine(string.Join("\\", element.AncestorsAndSelf("dir").Select(e => e.Attribute("path").Value.TrimEnd('\\')).Reverse().ToArray()),
                    element.Attribute("name").Value);
                element.SetAttributeValue("cp", pathNew); // now convert relative path to a centralized path
            }

            if (!isNew)
            {
                XAttribute oldCp = element.Attribute("cp1");
                if (oldCp != null && oldCp.Value.CompareTo(pathNew) != 0)
                {
                    // it should be a file snapshot. but if is contained in the temp directory = legacy snapshot
                    if (oldCp.Value.IndexOf(":\\") == 1) // absolute path, that's an old snapshot
                        pathOld = oldCp.Value;
                    else
                        pathOld = ZlpPathHelper.Combine(textFilesPath, oldCp.Value);
                }
                else
                {
                    isNew = true;
                }
            }
        }
        /// <summary>
        /// Decodes Base64 into UTF-16LE text. Invalid Base64 is logged at Debug level and returns
        /// string.Empty.
        /// </summary>
        private static string FromBase64ToUnicode(string baseString, string paramName = "")
        {
            try
            {
                return (Encoding.Unicode.GetString(Convert.FromBase64String(baseString)));
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Debug, e, "Failed to convert from Base64 string " + paramName + ":" + baseString + ";");
                return string.Empty;
            }
        }
        /// <summary>
        /// The inverse of FromBase64ToUnicode: encodes the text as UTF-16LE bytes, then as Base64.
        /// A failure is logged and returns string.Empty.
        /// </summary>
        private static string FromUnicodeToBase64(string unicodeString, string paramName = "")
        {
            try
            {
                return (Convert.ToBase64String(Encoding.Unicode.GetBytes(unicodeString)));
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Debug, e, "Failed to convert from string " + paramName + ":" + unicodeString + ";");
                return string.Empty;
            }
        }
        /// <summary>
        /// Reports whether the file starts with a UTF-16, UTF-8 or UTF-32 byte order mark. It reads
        /// up to four bytes and closes the stream it is given, so the caller must not use that
        /// stream afterwards. In a file shorter than four bytes, the unread positions of buf stay
        /// zero.
        /// </summary>
        private static bool IsUnicode(FileStream fs)
        {
            Byte[] buf = new Byte[4];
            fs.Read(buf, 0, 4);
            fs.Close();

            if (buf.Length < 2)
            {
                return false;
            }

            /*
            unicode BE -->254, 255
            unicode LE -->255, 254
            */
            if ((buf[0] == 254 && buf[1] == 255) || (buf[0] == 255 && buf[1] == 254))
            {
                return true;
            }

            if (buf.Length < 3)
            {
                return false;
            }

            /*
            utf8       -->239, 187,191
            */
            if (buf[0] == 239 && buf[1] == 187 && buf[2] == 191)
            {
                return true;
            }

            if (buf.Length < 4)
            {
                return false;
            }

            /*
            utf32 BE   -->00,00,254,255
            utf32 LE   -->255,254,00,00
            */
            if ((buf[0] == 0 && buf[1] == 0 && buf[2] == 254 && buf[3] == 255) || (buf[0] == 255 && buf[1] == 254 && buf[2] == 0 && buf[3] == 0))
            {
                return true;
            }

            return false;
        }
    }
}
