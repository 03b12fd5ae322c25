/*
 * Parses two INI-style text files into ordered lists of section, key and comment entries and
 * reports their differences as "values" XML elements. CompareIniFiles fills the two static lists
 * through ValidateAndFill, then the Process methods read those lists. They match root keys (keys
 * before any section) by the text before the first '=', sections by name, and keys inside
 * same-named sections. Each added, deleted or changed entry becomes an element built by
 * DoWriteAddedDeletedKey or DoWriteChangedKey, and that element is attached to the caller's
 * container when one is given. The lists and the file type are static, so every call shares and
 * overwrites them, and the Process methods must run only after both files have been filled.
 */
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZetaLongPaths;
using ZetaLongPaths.Native;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Provides Ini File Parser Utility.
    /// </summary>
    public class IniFileParser
    {
        /// <summary>
        /// ValidateAndFill -  Validate Ini file and fill values to returned objects.
        /// </summary>
        /// <param name="filePath">Ini file path</param>
        /// <param name="content">List of INI file Parse Result</param>
        /// <param name="defaultEncoding">Encoding Type</param>
        /// <returns>Parse Result(Success or Failure)</returns>
        public static ParseResult ValidateAndFill(string filePath, List<IniContent> content, Encoding defaultEncoding = null)
        {
            // A problem found while parsing only sets status and never stops the loop, so later
            // lines are still read and content keeps every entry that passed, while Failure is
            // reported at the end.
            var status = ParseResult.Success;
            var encoding = defaultEncoding ?? Encoding.Default;
            // Clearing first means a reused list, such as the static ones filled by
            // CompareIniFiles, holds only this file's entries; an empty or null path then returns
            // Success with an empty list.
            content.Clear();

            if (string.IsNullOrEmpty(filePath))
            {
                return ParseResult.Success;
            }

            // The detected encoding is compared with the one used for reading; a mismatch marks
            // Failure, but the file is still read with the chosen encoding, which is the system
            // default when none is passed.
            if (!Equals(encoding, EncodingDetector.GetFileEncoding(filePath, defaultEncoding)))
            {
                status = ParseResult.Failure;
            }

            var filelines = new List<string>();
            try
            {
                // The file is opened through a long-path handle with read sharing, so paths beyond
                // the usual length limit can be read; any open or read error listed below returns
                // Failure with content still empty.
                using (FileStream fs = new FileStream(ZlpIOHelper.CreateFileHandle(filePath, CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.Read))
                using (StreamReader sr = new StreamReader(fs, encoding))
                {
                    while (!sr.EndOfStream)
                    {
                        filelines.Add(sr.ReadLine());
                    }
                } 
            }

            catch (PathTooLongException)
            {
                return ParseResult.Failure;
            }

            catch (IOException)
            {
                return ParseResult.Failure;

            }

            catch (UnauthorizedAccessException)
            {
                return ParseResult.Failure;

            }

            catch (System.Security.SecurityException)
            {
                return ParseResult.Failure;

            }

            // Maps each header text, brackets included, to the key names already seen under it;
            // this is what rejects duplicate sections and duplicate keys within one section.
            var sections = new Dictionary<string, List<string>>();

            foreach (string filelineContent in filelines)
            {
                // Blank or whitespace-only lines are skipped and do not affect status.
                if (rxEmpty.IsMatch(filelineContent))
                {
                    continue;
                }

                // A line holding any character outside the allowed set (word characters, tab,
                // space, common punctuation and a few symbols) is left out of content and marks
                // Failure.
                if (!rxNormalStringCharset.IsMatch(filelineContent))
                {
                    status = ParseResult.Failure;
                }
                else if (rxComment.IsMatch(filelineContent))
                {
                    content.Add(new IniContent { Content = filelineContent, ContentType = IniElement.Comment });
                    status = ParseResult.Failure;
                }
                else
                {
                    Match match;
                    // The captured text keeps its brackets and drops anything after the closing
                    // bracket, so "[Main] x" gives "[Main]"; later methods strip or re-add the
                    // brackets when they match sections by name.
                    if ((match = rxIniSection.Match(filelineContent)).Success)
                    {
                        string sectionName = match.Groups["section"].Value;

                        // A repeated header marks Failure and is not added, so the keys that
                        // follow it are checked against, and stored under, the most recently added
                        // section.
                        if (sections.ContainsKey(sectionName))
                        {
                            status = ParseResult.Failure;
                        }
                        else
                        {
                            sections[sectionName] = new List<string>();
                            content.Add(new IniContent { Content = sectionName, ContentType = IniElement.Section });
                        }
                    }
                    else if (rxIniValue.IsMatch(filelineContent))
                    {
                        // Keys belong to the most recently added section. Root keys that come
                        // before any section are stored without a section.
                        IniContent lastSection = content.LastOrDefault(iniContent => iniContent.ContentType == IniElement.Section);
                        // Root keys are stored as whole lines with no duplicate check.
                        if (lastSection == null)
                        {
                            content.Add(new IniContent { Content = filelineContent, ContentType = IniElement.Key });
                        }
                        else
                        {
                            // The key is the text before the first '=' and is not trimmed, so "a =
                            // 1" yields "a " and "Path=x=y" yields "Path".
                            string key = rxIniValue.Match(filelineContent).Groups["key"].Value;
                            // A key name already seen in this section marks Failure and the later
                            // line is dropped, so the first occurrence is the one kept.
                            if (sections[lastSection.Content].Contains(key))
                            {
                                status = ParseResult.Failure;
                            }
                            else
                            {
                                sections[lastSection.Content].Add(key);
                                content.Add(new IniContent { Content = filelineContent, ContentType = IniElement.Key });
                            }
                        }
                    }
                    else
                    {
                        // Any other line, such as text without '=' or a line starting with
                        // whitespace or '=', marks Failure and is dropped.
                        status = ParseResult.Failure;
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Entries of the first file, whose values are reported as oldValue; filled by
        /// CompareIniFiles and read by every Process and Write method, so each comparison replaces
        /// the previous one's entries.
        /// </summary>
        private static List<IniContent> firstFileContent = new List<IniContent>();

        /// <summary>
        /// Entries of the second file; keys and sections found only here are reported as added, and
        /// its values are reported as newValue.
        /// </summary>
        private static List<IniContent> secondFileContent = new List<IniContent>();

        public enum IniElement
        {
            Section = 0,
            Key,
            Comment
        }

        /// <summary>
        /// One parsed line: the header text with brackets for a Section, the whole key=value line
        /// for a Key, or the whole line for a Comment.
        /// </summary>
        public class IniContent
        {
            public string Content { get; set; }
            public IniElement ContentType { get; set; }
        }

        public enum ParseResult
        {
            Success = 0,
            Failure = 1
        }

        private static string _sectionValidator = @"^(?<Section>\[.[^;#\f\n\r\t\v]*\]){1,}.*$";
        private static string _keyValidator = @"^(?<Key>.[^;#\f\n\r\t\v]*){1,}.*$";
        private static string _valueValidator = @"^(?<Value>.[^\f\n\r\t\v]*).*$";
        private static string _commentStartValidator = @"^(;|#).*$";
        private static string _commentInsideValidator = @"^(?<Data>.*)\s{1}(;|#).*$";

        private static readonly Regex rxNormalStringCharset = new Regex(@"^[\t\w !\""#$%&'\(\)*+,\-\./:;<=>\?@\[\\\]^`{|}~™¦§©®№]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored only at the start, so text after the closing bracket is allowed; the newline
        /// part can only match empty here because ReadLine strips line breaks.
        /// </summary>
        private static readonly Regex rxIniSection = new Regex(@"(?<section>^\[[^\]\r\n]+](?:\r?\n(?:[^[\r\n].*)?)*)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The key must not start with whitespace or '=' and runs up to the first '='; the value is
        /// the rest of the line and may be empty or contain further '=' characters.
        /// </summary>
        private static readonly Regex rxIniValue = new Regex(@"^(?<key>[^\s=][^=]*)=(?<value>.*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex rxComment = new Regex(@"^[;#].*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex rxEmpty = new Regex(@"^\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static string _fileContent;
        /// <summary>
        /// File type stamped on every element built; CompareIniFiles sets it before any element is
        /// created.
        /// </summary>
        private static string _filetype;

        private const string AppendedAction = "appended";
        private const string SubtractedAction = "subtracted";
        /// <summary>
        /// Compare two file information.
        /// </summary>
        /// <param name="file1">First File</param>
        /// <param name="file2">Second File</param>
        /// <param name="defaultEncoding">Encoding Type</param>
        /// <param name="inifileElement">XML data</param>
        /// <param name="filetype">File Type</param>
        /// <param name="values">List of XElements</param>
        /// <returns>If failure then false else return true</returns>
        public static bool CompareIniFiles(string file1, string file2, XContainer inifileElement, string filetype, Encoding defaultEncoding = null, List<XElement> values = null)
        {
            // status only records parse failures; the comparison still runs on whatever entries
            // each file yielded, so elements can be produced while false is returned.
            bool status = true;
            _filetype = filetype;

            try
            {
                if (ValidateAndFill(file1, firstFileContent, defaultEncoding) == ParseResult.Failure)
                    status = false;

                if (ValidateAndFill(file2, secondFileContent, defaultEncoding) == ParseResult.Failure)
                    status = false;

                // Added entries are gathered first and, when values is given, appended in the
                // order keys within sections, root keys, then new-section contents; changes and
                // deletions are written only to inifileElement.
                var rootKeysValues = ProcessAddedRootKeys(inifileElement);
                var addedSectionValues = ProcessAddedSections(inifileElement);
                var addedKeysValues = ProcessAddedKeys(inifileElement);
                
                if (values != null)
                {
	                values.AddRange(addedKeysValues);
	                values.AddRange(rootKeysValues);
	                values.AddRange(addedSectionValues);
                }
                
                ProcessRootChangedKeysValues(inifileElement);
                ProcessChangedKeysValues(inifileElement);
                ProcessDeletedRootKeys(inifileElement);
                ProcessDeletedSections(inifileElement);
                ProcessDeletedKeys(inifileElement);

                return status;
            }
            catch (Exception e)
            {
                // Any exception during the comparison is logged and turned into false; elements
                // already added to inifileElement stay there.
                Logger.Log(LogLevel.Error, e, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Process added root keys and returns list of XElement.
        /// </summary>
        /// <param name="element">XML file data</param>
        /// <returns>List of XElements</returns>
        private static List<XElement> ProcessAddedRootKeys(XContainer element)
        {
            // Root keys match on the raw text before the first '=', so "a=1" in the first file and
            // "a =1" in the second count as different keys, "a" and "a ".
            var firstRootKeys = GetRootKeys(firstFileContent);
            var secondRootKeys = GetRootKeys(secondFileContent);
            var returnValues = new List<XElement>();
            foreach (var secondRootKey in secondRootKeys)
            {
                var added = true;
                string secondKeyName = secondRootKey.Content.Split(new[] { '=' }, 2)[0];
                foreach (var firstRootKey in firstRootKeys)
                {
                    if (firstRootKey.Content.Split(new[] { '=' }, 2)[0] == secondKeyName)
                    {
                        added = false;
                    }
                }
                // A second-file root key with no namesake in the first file is reported under the
                // section name "Root".
                if (added)
                {
                    returnValues.Add(DoWriteAddedDeletedKey("Root", secondRootKey.Content, "added", element)); 
                }
            }
            return returnValues;
        }

        /// <summary>
        /// Process deleted root keys.
        /// </summary>
        /// <param name="element">XML file data</param>
        private static void ProcessDeletedRootKeys(XContainer element)
        {
            var firstRootKeys = GetRootKeys(firstFileContent);
            var secondRootKeys = GetRootKeys(secondFileContent);

            // Mirrors ProcessAddedRootKeys with the files swapped: a first-file root key with no
            // namesake in the second is reported as deleted, and only the attachment to element is
            // kept.
            foreach (var firstRootKey in firstRootKeys)
            {
                var deleted = true;
                var firstKeyName = firstRootKey.Content.Split(new[] { '=' }, 2)[0];
                foreach (var secondRootKey in secondRootKeys)
                {
                    if (secondRootKey.Content.Split(new[] { '=' }, 2)[0] == firstKeyName)
                    {
                        deleted = false;
                    }
                }
                
                if (deleted)
                {
                    DoWriteAddedDeletedKey("Root", firstRootKey.Content, "deleted", element);
                }
            }
        }
        
        /// <summary>
        /// Process added sections.
        /// </summary>
        /// <param name="element">XML file data</param>
        private static List<XElement> ProcessAddedSections(XContainer element)
        {
            // Sections compare by name with brackets removed; each second-file section absent from
            // the first contributes one added element per non-comment entry under it, and nothing
            // if it has no keys.
            var secondSections = GetSections(secondFileContent);
            var firstSections = GetSections(firstFileContent);
            var returnValues = new List<XElement>();
            
            foreach (var secondSection in secondSections)
            {
                bool added = true;
                foreach (var firstSection in firstSections)
                {
                    if (secondSection == firstSection)
                    {
                        added = false;
                        break;
                    }
                }

                if (added)
                {
                    returnValues.AddRange(WriteAddedDeletedSection(secondFileContent, secondSection, "added", element));
                }
            }

            return returnValues;
        }

        /// <summary>
        /// Process added keys and return list of XElements.
        /// </summary>
        /// <param name="element">XML data</param>
        /// <returns>List of XElements</returns>
        private static List<XElement> ProcessAddedKeys(XContainer element)
        {
            var returnValues = new List<XElement>();
            
            // Every pair of same-named headers is visited; ValidateAndFill keeps each header once
            // per list, so each shared section is compared once, while new sections are left to
            // ProcessAddedSections.
            for (int secondCnt = 0; secondCnt < secondFileContent.Count; secondCnt++)
            {
                for (int firstCnt = 0; firstCnt < firstFileContent.Count; firstCnt++)
                {
                    if (secondFileContent[secondCnt].ContentType == IniElement.Section && firstFileContent[firstCnt].ContentType == IniElement.Section)
                    {
                        if (secondFileContent[secondCnt].Content == firstFileContent[firstCnt].Content)
                        {
                            returnValues.AddRange(WriteAddedChangedKey(secondCnt, firstCnt, true, element));
                        }
                    }
                }
            }
            
            return returnValues;
        }

        /// <summary>
        /// Process root changed keys with values.
        /// </summary>
        /// <param name="element">XML data</param>
        private static void ProcessRootChangedKeysValues(XContainer element)
        {
            // Each pair of root keys sharing a name goes to DoWriteChangedKey, which attaches
            // nothing when the values are equal; a name repeated in either file gives one
            // comparison per pair.
            var firstRootKeys = GetRootKeys(firstFileContent);
            var secondRootKeys = GetRootKeys(secondFileContent);

            foreach (var firstRootKey in firstRootKeys)
            {
                string firstKeyName = firstRootKey.Content.Split(new[] { '=' }, 2)[0];
                foreach (var secondRootKey in secondRootKeys)
                {
                    if (secondRootKey.Content.Split(new[] { '=' }, 2)[0] == firstKeyName)
                    {
                        DoWriteChangedKey("Root", firstRootKey.Content, secondRootKey.Content, element);                        
                    }
                }
            }
        }

        /// <summary>
        /// Process changed keys with values.
        /// </summary>
        /// <param name="element">XML data</param>
        private static void ProcessChangedKeysValues(XContainer element)
        {
            // Same pairing of sections as ProcessAddedKeys, but with addedMode false so only keys
            // present in both sections are compared.
            for (int secondCnt = 0; secondCnt < secondFileContent.Count; secondCnt++)
            {
                for (int firstCnt = 0; firstCnt < firstFileContent.Count; firstCnt++)
                {
                    if (secondFileContent[secondCnt].ContentType == IniElement.Section && firstFileContent[firstCnt].ContentType == IniElement.Section)
                    {
                        if (secondFileContent[secondCnt].Content == firstFileContent[firstCnt].Content)
                        {
                            WriteAddedChangedKey(secondCnt, firstCnt, false, element); 
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Process deleted sections.
        /// </summary>
        /// <param name="element">XML data</param>
        private static void ProcessDeletedSections(XContainer element)
        {
            var firstSections = GetSections(firstFileContent);
            var secondSections = GetSections(secondFileContent);

            // Every non-comment entry of a first-file section missing from the second file is
            // reported as deleted under that section name.
            foreach (var firstSection in firstSections)
            {
                bool deleted = true;
                foreach (var secondSection in secondSections)
                {
                    if (firstSection == secondSection)
                    {
                        deleted = false;
                        break;
                    }
                }

                if (deleted)
                {
                    WriteAddedDeletedSection(firstFileContent, firstSection, "deleted", element);
                }
            }
        }

        /// <summary>
        /// Process deleted keys.
        /// </summary>
        /// <param name="element">XML data</param>
        private static void ProcessDeletedKeys(XContainer element)
        {
            // Pairs same-named sections and lets WriteDeletedKey report first-file keys that the
            // second file's section lacks.
            for (int secondCnt = 0; secondCnt < secondFileContent.Count; secondCnt++)
            {
                for (int firstCnt = 0; firstCnt < firstFileContent.Count; firstCnt++)
                {
                    if (secondFileContent[secondCnt].ContentType == IniElement.Section &&firstFileContent[firstCnt].ContentType == IniElement.Section)
                    {
                        if (secondFileContent[secondCnt].Content == firstFileContent[firstCnt].Content)
                        {
                            WriteDeletedKey(secondCnt, firstCnt, element);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get Information about Sections.
        /// </summary>
        /// <param name="content">List of INI File information</param>
        /// <returns>List of Sections</returns>
        private static List<string> GetSections(List<IniContent> content)
        {
            var list = new List<string>();
            // Removes every '[' and ']' from the header text, so "[Main]" becomes "Main".
            foreach (var i in content.Where(i => i.ContentType == IniElement.Section))
                list.Add(i.Content.Replace("[", "").Replace("]", ""));
            return list;
        }

        /// <summary>
        /// Get list of root keys.
        /// </summary>
        /// <param name="content">Content of Ini File and type</param>
        /// <returns>List of root keys with content and their types</returns>
        private static List<IniContent> GetRootKeys(List<IniContent> content)
        {
            // TakeWhile stops at the first header, so only keys before any section count, and the
            // Where leaves out comment lines found there.
            return content.TakeWhile(element => element.ContentType != IniElement.Section).Where(element => element.ContentType == IniElement.Key).ToList();
        }

        /// <summary>
        /// Write data to correct file.
        /// </summary>
        /// <param name="content">Content of INI File and Type</param>
        /// <param name="name">Name</param>
        /// <param name="action">Action</param>
        /// <param name="element">XML data</param>
        private static List<XElement> WriteAddedDeletedSection(List<IniContent> content, string name, string action, XContainer element)
        {
            var returnValues = new List<XElement>();
            for (int sectionIndex = 0; sectionIndex < content.Count; sectionIndex++)
            {
                // The header text is rebuilt from the bare name to find the section; the walk then
                // stops at the next header, skips comments and turns every key into an element
                // with the given action.
                if (content[sectionIndex].Content == string.Format("[{0}]", name))
                {
                    for (int keyIndex = sectionIndex + 1; keyIndex < content.Count; keyIndex++)
                    {
                        if (content[keyIndex].ContentType == IniElement.Section)
                        {
                            break;
                        }
                        if (content[keyIndex].ContentType != IniElement.Comment)
                        {
                            returnValues.Add(DoWriteAddedDeletedKey(name, content[keyIndex].Content, action, element));
                        }
                    }
                }
            }
            return returnValues;
        }

        /// <summary>
        /// Write added or changed key.
        /// </summary>
        /// <param name="secondCnt">Second Ini File Content</param>
        /// <param name="firstCnt">First Ini File Content</param>
        /// <param name="addedMode">Added Mode</param>
        /// <param name="element">XML data</param>
        private static List<XElement> WriteAddedChangedKey(int secondCnt, int firstCnt, bool addedMode, XContainer element)
        {
            var returnValues = new List<XElement>();
            // secondCnt and firstCnt are header indexes; both scans start just after them and stop
            // at the next header, so only the two same-named sections are read.
            for (secondCnt += 1; secondCnt < secondFileContent.Count; secondCnt++)
            {
                if (secondFileContent[secondCnt].ContentType == IniElement.Section)
                    break;

                if (secondFileContent[secondCnt].ContentType == IniElement.Comment)
                    continue;

                var find = firstCnt + 1;
                var added = true;
                var firstMatchIndex = 0;
                var secondMatchIndex = 0;
                // The scan runs to the end of the section and records the matching entry's index;
                // ValidateAndFill keeps at most one entry per key name in a section, so there is
                // at most one match.
                for (; find < firstFileContent.Count; find++)
                {
                    if (firstFileContent[find].ContentType == IniElement.Section)
                        break;

                    if (firstFileContent[find].ContentType == IniElement.Comment)
                        continue;

                    string nameFirst = firstFileContent[find].Content.Split(new[] { '=' }, 2)[0];
                    string nameSecond = secondFileContent[secondCnt].Content.Split(new[] { '=' }, 2)[0];

                    if (nameFirst != nameSecond) 
                        continue;
                    
                    added = false;
                    firstMatchIndex = find;
                    secondMatchIndex = secondCnt;
                }

                // Added mode emits only keys missing from the first section; changed mode emits
                // only keys found in both, and an empty element for equal values still lands in
                // the returned list, though ProcessAddedKeys, the only caller that uses the list,
                // runs in added mode.
                if (added & addedMode)
                {
                    returnValues.Add(DoWriteAddedDeletedKey(firstFileContent[firstCnt].Content.Replace("[", "").Replace("]", ""), secondFileContent[secondCnt].Content, "added", element));
                }
                else if (!addedMode && !added)
                {
                    returnValues.Add(DoWriteChangedKey(firstFileContent[firstCnt].Content.Replace("[", "").Replace("]", ""), firstFileContent[firstMatchIndex].Content, secondFileContent[secondMatchIndex].Content, element));
                }
            }
            return returnValues;
        }

        /// <summary>
        /// Write deleted key.
        /// </summary>
        /// <param name="secondCnt">Second INI File Content</param>
        /// <param name="firstCnt">First INI File Content</param>
        /// <param name="element">XML data</param>
        private static void WriteDeletedKey(int secondCnt, int firstCnt, XContainer element)
        {
            // Walks the first file's section after its header and reports each non-comment key
            // whose name is not in the second file's section; the section name comes from the
            // second file's header, which has the same text.
            for (firstCnt += 1; firstCnt < firstFileContent.Count; firstCnt++)
            {
                if (firstFileContent[firstCnt].ContentType == IniElement.Section)
                    break;

                if (firstFileContent[firstCnt].ContentType == IniElement.Comment)
                    continue;

                var find = secondCnt + 1;
                var deleted = true;
                for (; find < secondFileContent.Count; find++)
                {
                    if (secondFileContent[find].ContentType == IniElement.Section)
                        break;

                    if (secondFileContent[find].ContentType == IniElement.Comment)
                        continue;

                    string nameFirst = firstFileContent[firstCnt].Content.Split(new[] { '=' }, 2)[0];
                    string nameSecond = secondFileContent[find].Content.Split(new[] { '=' }, 2)[0];

                    if (nameFirst != nameSecond)
                        continue;
                    
                    deleted = false;
                }

                if (deleted)
                {
                    DoWriteAddedDeletedKey(secondFileContent[secondCnt].Content.Replace("[", "").Replace("]", ""), firstFileContent[firstCnt].Content, "deleted", element);
                }
            }
        }
        
        /// <summary>
        /// Write to XML file changed key data.
        /// </summary>
        /// <param name="sectionName">Section Name</param>
        /// <param name="firstData">First File Data</param>
        /// <param name="secondData">Second File Data</param>
        /// <param name="element">XML data</param>
        private static XElement DoWriteChangedKey(string sectionName, string firstData, string secondData, XContainer element)
        {
            // Both lines are split at the first '=' only, so values keep any further '='; both
            // come from lines matched by rxIniValue, so the '=' is present, and the key name from
            // the first line is not trimmed.
            string[] firstKeyValue = firstData.Split(new[] { '=' }, 2);
            var name = firstKeyValue[0];
            var value1 = firstKeyValue[1];

            string[] secondKeyValue = secondData.Split(new[] { '=' }, 2);           
            var value2 = secondKeyValue[1];

            if (value1 == value2)
            {
                //return an empty XML element so caller can distinguish that there is nothing to log
                return new XElement("values");
            }

            var isAppended = false;
            var isSubtracted = false;

            var resultString = string.Empty;

            // Values are treated as lists joined by the tokens "[~,]" or "[~;]". If the old value
            // ends with a token plus the whole new value, entries were removed from the front: old
            // "a[~,]b", new "b" gives resultString "a" and Subtracted.
            var value1EndsWithValue2 = value1.EndsWith("[~,]" + value2) || value1.EndsWith("[~;]" + value2);
            var value1StartsWithValue2 = value1.StartsWith(value2 + "[~,]") || value1.StartsWith(value2 + "[~;]");

            if (value1EndsWithValue2)
            {
                var index = value1.IndexOf("[~,]" + value2);
                // If the "[~,]" form is missing or sits at position 0, the "[~;]" form is tried;
                // if that also fails, resultString stays empty while Subtracted is still set.
                if (index > 0)
                {
                    resultString = value1.Substring(0, index);
                }
                else
                {
                    index = value1.IndexOf("[~;]" + value2);
                    if (index > 0)
                    {
                        resultString = value1.Substring(0, index);
                    }
                }

                isSubtracted = true;
            }
            else if (value1StartsWithValue2)
            {
                // Both tokens are four characters long, so this length also skips a "[~;]"
                // separator: old "a[~;]b", new "a" gives index 5 and resultString "b".
                var index = (value2 + "[~,]").Length;
                resultString = value1.Substring(index);
                isSubtracted = true;
            }

            // These checks mirror the subtracted ones with the values swapped, marking entries
            // added to the new value: old "b", new "a[~,]b" gives resultString "a" and Appended.
            var value2EndsWithValue1 = value2.EndsWith("[~,]" + value1) || value2.EndsWith("[~;]" + value1);
            var value2StartsWithValue1 = value2.StartsWith(value1 + "[~,]") || value2.StartsWith(value1 + "[~;]");

            if (value2EndsWithValue1)
            {
                var index = value2.IndexOf("[~,]" + value1);
                if (index > 0)
                {
                    resultString = value2.Substring(0, index);
                }
                else
                {
                    index = value2.IndexOf("[~;]" + value1);
                    if (index > 0)
                    {
                        resultString = value2.Substring(0, index);
                    }
                }

                isAppended = true;
            }
            else if (value2StartsWithValue1)
            {
                var index = (value1 + "[~,]").Length;
                resultString = value2.Substring(index);
                isAppended = true;
            }

            var actionType = "";
            var difference = "";

            // With neither pattern, actionType and difference stay empty and only oldValue and
            // newValue describe the change; for output, tokens are turned back into ',' and ';'
            // and the text is trimmed.
            if (isAppended || isSubtracted)
            {
                actionType = isAppended ? AppendedAction : SubtractedAction;
                difference = resultString.Replace("[~,]", ",").Replace("[~;]", ";").Trim();
            }

            var diffElement = new XElement("values",
                    new XAttribute("fileType", _filetype),
                    new XAttribute("section", sectionName),
                    new XAttribute("key", name),
                    new XAttribute("oldValue", value1.Replace("[~,]", ",").Replace("[~;]", ";").Trim()),
                    new XAttribute("newValue", value2.Replace("[~,]", ",").Replace("[~;]", ";").Trim()),
                    new XAttribute("action", "changed"),
                    new XAttribute("actionType", actionType),
                    new XAttribute("difference", difference));

            // A null container is accepted; the element is then only returned.
            if (element != null)
            {
                element.Add(diffElement);
            }

            return diffElement;
        }
        /// <summary>
        /// Write To XML file added or changed key data.
        /// </summary>
        /// <param name="sectionName">Section Name</param>
        /// <param name="data">Value1</param>
        /// <param name="action">Action</param>
        /// <param name="element">XML data</param>
        private static XElement DoWriteAddedDeletedKey(string sectionName, string data, string action, XContainer element)
        {
            // Splits at the first '='; name and value are trimmed and the value's tokens become
            // ',' and ';', so "Paths = a[~;]b" yields key "Paths" and value "a;b".
            string[] keyValue = data.Split(new[] { '=' }, 2);
            var name = keyValue[0].Trim();
            var value = keyValue[1].Replace("[~,]", ",").Replace("[~;]", ";").Trim();

            var diffElement = new XElement("values",
                        new XAttribute("fileType", _filetype),
                        new XAttribute("section", sectionName),
                        new XAttribute("key", name),
                        new XAttribute("value", value),
                        new XAttribute("action", action));

            if (element != null)
            {
                element.Add(diffElement);
            }

            return diffElement;
        }
    }
}
