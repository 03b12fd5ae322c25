/*
 * Builds 8.3-style short names for files and folders, and keeps a static map from directory
 * identifier to the upper-cased short names already used there, so that new short names in one
 * directory do not collide. AddNameToCounter records names that already exist. GetComplexFileName
 * and GetComplexDirectoryName return the long name unchanged when it already fits the short-name
 * rules; otherwise they return "SHORT~N|long". The map is shared by every call until
 * ResetShortFileNamesCounter clears it. Existing names must therefore be recorded before new ones
 * are generated for the same directory, and the map should be cleared between unrelated runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using MSILayer.ColumnDataTypes;
using ZetaLongPaths;

namespace BusinessLayer.Tables.FileSystem
{
    public static class ShortNamesHelper
    {
        /// <summary>
        /// Maps a directory identifier to the upper-cased short names taken in that directory, both
        /// the ones recorded by AddNameToCounter and the ones generated by GetShortNameWithCounter.
        /// </summary>
        private static readonly Dictionary<string, HashSet<String>> shortNamesCounters = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Matches plus, comma, semicolon, equals, square brackets, whitespace and dot. Because the
        /// dot is included, a base name with an inner dot such as "a.b" also counts as not fitting.
        /// </summary>
        private static readonly Regex shortNameInvalidCharsRe = new Regex(@"[+,;=\[\]\s.]", RegexOptions.Compiled);


        public static void ResetShortFileNamesCounter()
        {
            shortNamesCounters.Clear();
        }


        /// <summary>
        /// Adds name to dictionary of shortnames
        /// </summary>
        /// <param name="dirID">Directory identifier</param>
        /// <param name="fileName">File or folder name (long name)</param>
        public static void AddNameToCounter(string dirID, string fileName)
        {
            // Without a directory there is no set to record into, so the name is ignored.
            if (string.IsNullOrEmpty(dirID))
            {
                return;
            }

            var subPath = fileName;
            if (subPath.Contains(":"))
            {
                // Keeps only the segment after the first colon; "x:y:z" gives "y".
                subPath = subPath.Split(':')[1];
            }

            // A plain "." entry is not a real name and is not recorded.
            if (subPath.Equals("."))
            {
                return;
            }

            if (subPath.Contains("|"))
            {
                // From a "short|long" pair only the short part is recorded, because only short
                // names can collide.
                subPath = subPath.Split('|')[0];
            }

            // Upper-casing with the invariant culture makes the recorded names compare equal to
            // the generated names, which are also upper-cased.
            subPath = subPath.ToUpper(CultureInfo.InvariantCulture);

            if (!shortNamesCounters.ContainsKey(dirID))
            {
                shortNamesCounters.Add(dirID, new HashSet<string> { subPath });
            }
            else
            {
                if (!shortNamesCounters[dirID].Contains(subPath))
                    shortNamesCounters[dirID].Add(subPath);
            }
        }
         /// <summary>
        /// Get new long name for a file
        /// </summary>
        public static Filename GetComplexFileName(string longFileName, string parentDirID)
        {
            string newFileName = GetComplexName(parentDirID, longFileName);
            return new Filename(newFileName, true);
        }

        /// <summary>
        /// Get new short and long name for a directory
        /// </summary>
        public static DefaultDir GetComplexDirectoryName(this string longDirectoryName, string parentDirID)
        {
            string newFileName = GetComplexName(parentDirID, longDirectoryName, true);
            return new DefaultDir(newFileName, true);
        }


        private static string GetComplexName(string parentDirID, string fullName, bool isDirectory = false)
        {
            // Directories treat the whole name as the base name with no extension, so a dot in a
            // folder name always forces a short name.
            var longFileNameWithoutExtension = !isDirectory ? Utils.FileSystemHelper.GetFileNameWithoutExtension(fullName) ?? string.Empty : fullName;
            var ext = !isDirectory ? ZlpPathHelper.GetExtension(fullName) ?? string.Empty : string.Empty;

            // When the base name is empty but an extension exists, the extension is checked as the
            // name instead.
            if (string.IsNullOrEmpty(longFileNameWithoutExtension) && !string.IsNullOrEmpty(ext))
            {
                longFileNameWithoutExtension = ext;
                ext = string.Empty;
            }
            string newName;
            // The long name is kept when the base has at most 8 characters, the extension has at
            // most 4 including its dot, and neither contains a matched character. For example,
            // "readme.txt" stays unchanged, while "setup.json" becomes "SETUP~1.JSO|setup.json".
            if (!(shortNameInvalidCharsRe.IsMatch(longFileNameWithoutExtension) ||
                  shortNameInvalidCharsRe.IsMatch(ext.TrimStart('.')) ||
                  longFileNameWithoutExtension.Length > 8 || ext.Length > 4))
                newName = fullName;
            else
                newName = $"{GetShortFileName(parentDirID, fullName, isDirectory)}|{fullName}";
            return newName;
        }
        
        private static string GetShortFileName(string dirId, string fileName, bool isDirectory)
        {

            var extensionShort = isDirectory ? string.Empty : ZlpPathHelper.GetExtension(fileName);

            if (!string.IsNullOrEmpty(extensionShort))
            {
                // An extension longer than 4 characters loses its matched characters, including
                // its dot, keeps its first 3 characters, and gets the dot back; ".json" becomes
                // ".jso".
                extensionShort = extensionShort.Length > 4 ? "." + shortNameInvalidCharsRe.Replace(extensionShort, string.Empty).Substring(0, 3) : "." + shortNameInvalidCharsRe.Replace(extensionShort, string.Empty);
            }
            else
                extensionShort = string.Empty;

            var fileNameWithoutExtension = isDirectory ? fileName : Utils.FileSystemHelper.GetFileNameWithoutExtension(fileName);
            fileNameWithoutExtension = shortNameInvalidCharsRe.Replace(fileNameWithoutExtension ?? string.Empty, string.Empty);
            // The stem is cut to at most 8 characters before the counter shortens it further.
            var shortName = fileNameWithoutExtension.Substring(0, fileNameWithoutExtension.Length > 8 ? 8 : fileNameWithoutExtension.Length);

            return GetShortNameWithCounter(shortName, extensionShort, dirId);
        }

        private static string GetShortNameWithCounter(string shortName, string extensionShort, string dirName)
        {
            var upperName = shortName.ToUpper(CultureInfo.InvariantCulture);
            var upperExtension = extensionShort.ToUpper(CultureInfo.InvariantCulture);
            if (!shortNamesCounters.ContainsKey(dirName))
                shortNamesCounters.Add(dirName, new HashSet<string>());

            HashSet<String> shortNames = shortNamesCounters[dirName];
            short counter = 0;
            do
            {
                const int maxCharactersCount = 8;
                // Smallest cut size in which no repetition of the counter value is possible
                var newNameCutSize = maxCharactersCount - ((++counter).ToString(CultureInfo.InvariantCulture).Length + 1);
                // A stem shorter than the cut is used whole, so "SETUP" gives "SETUP~1".
                newNameCutSize = newNameCutSize > upperName.Length ? upperName.Length : newNameCutSize;
                string newFileName = $"{upperName.Substring(0, newNameCutSize)}~{counter}".ToUpperInvariant() + upperExtension;
                if (!shortNames.Contains(newFileName))
                {
                    // The new name is recorded at once so that the next name generated for this
                    // directory moves on to the next counter value.
                    shortNames.Add(newFileName);
                    return newFileName;
                }
            } while (counter <= short.MaxValue);
            throw new OverflowException("Short name counter overflow");
        }
    }
}
