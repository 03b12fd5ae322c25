/*
 * Builds, once per process in a static constructor, lookup tables that link Windows paths,
 * environment-variable tokens and shell-folder locations to Windows Installer directory
 * identifiers, plus a list of predefined directories read from an XML file beside the application.
 * The system, common and user tables are merged into MsiDirs, which both conversion methods
 * search. PackagerToMsi swaps the longest matching path prefix for its directory identifier.
 * MsiToPackager swaps an identifier that starts a path back for the path it stands for. Both hand
 * the substitution to ReplaceString, which replaces every case-insensitive occurrence from a start
 * index onward.
 */
using BusinessLayer.Tables.Core.Directory.ParseStrategies;
using BusinessLayer.Utils;
using MSILayer.ColumnDataTypes;
using System.Collections.Generic;
using static System.Environment;
using System.Linq;
using System;
using System.Xml.Linq;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Core.Directory
{
    static class DictionaryHolder
    {
        /// <summary>
        /// Maps a directory identifier to the identifier of its parent, e.g. WinSxS sits under
        /// WindowsFolder; like PreDefDir, this field initializer runs before the static constructor
        /// body.
        /// </summary>
        private static readonly Dictionary<string, string> _specialParents = new Dictionary<string, string>
        {
            { "WinSxS", "WindowsFolder" },
            { "PrintHoodFolder", "ProfilesFolder"},
            { "NetHoodFolder", "ProfilesFolder"},
            { "RecentFolder", "ProfilesFolder" }
        };

        /// <summary>
        /// Machine-wide keys: drive and environment tokens plus all-users shell-folder paths read
        /// from HKLM, each mapped to a directory identifier.
        /// </summary>
        private static readonly Dictionary<string, string> _commonDirs;
        private static readonly Dictionary<string, string> _defaultDirs;
        /// <summary>
        /// Union of the system, common and user tables; the only table with a setter, assigned once
        /// at the end of the static constructor.
        /// </summary>
        private static Dictionary<string, string> _msiDirs;

        private static readonly Dictionary<string, SpecialFolder> _specialFolders;

        /// <summary>
        /// Keys under the %WINDIR% token, each mapped to the identifier of that Windows subfolder.
        /// </summary>
        private static readonly Dictionary<string, string> _sysDirs;
        /// <summary>
        /// Per-user keys: %TEMP%, %USERPROFILE% and shell-folder paths read from HKCU, each mapped
        /// to a directory identifier.
        /// </summary>
        private static readonly Dictionary<string, string> _userDirs;

        /// <summary>
        /// Returns the shared dictionary itself, not a copy, so a change made through it is seen by
        /// every caller; the other properties here behave the same way.
        /// </summary>
        public static Dictionary<string, SpecialFolder> SpecialFolders
        {
            get { return _specialFolders; }
        }
        public static Dictionary<string, string> DefaultDirs
        {
            get { return _defaultDirs; }
        }
        public static Dictionary<string, string> SpecialParents
        {
            get { return _specialParents; }
        }

        public static Dictionary<string, string> MsiDirs { get => _msiDirs; private set => _msiDirs = value; }
        public static Dictionary<string, string> UserDirs
        {
            get { return _userDirs; }
        }

        /// <summary>
        /// One row read from PreDefDirs.xml; an attribute absent from the element is stored as an
        /// empty string rather than null.
        /// </summary>
        public struct PreDefinedDirectories
        {
            public string Directory { get; set; }
            public string DirectoryParent { get; set; }
            public string DefaultDir { get; set; }
        }

        /// <summary>
        /// Filled only by the static constructor; stays empty when the XML file is missing or has
        /// no root element.
        /// </summary>
        private static readonly List<PreDefinedDirectories> PreDefDir = new List<PreDefinedDirectories>();

        public static List<PreDefinedDirectories> Predefinded => PreDefDir;
        /// <summary>
        /// Runs once, before first use of any member, and MsiDirs must be built after the three
        /// path tables it merges. An exception from any step, such as XML parsing or a duplicate
        /// key, surfaces as a TypeInitializationException and leaves the type unusable.
        /// </summary>
        static DictionaryHolder()
        {
            // The file is looked up in a Filters folder under the application base directory; if
            // it is absent, loading is skipped without error.
            string filtersDir = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Filters");
            string filePath = ZlpPathHelper.Combine(filtersDir, "PreDefDirs.xml");
            if (ZlpIOHelper.FileExists(filePath))
            {
                XDocument preDefDoc = XDocument.Load(filePath);
                var preDefItems = preDefDoc.Root;
                if (preDefItems != null)
                {
                    // Descendants matches dir elements at any depth, not only direct children of
                    // the root.
                    foreach (var item in preDefItems.Descendants("dir"))
                    {
                        var dirAtt = item.Attribute("Directory");
                        var dirParAtt = item.Attribute("DirectoryParent");
                        var defDirAtt = item.Attribute("DefaultDir");

                        // An element is kept when at least one of the three attributes is present.
                        if ((dirAtt != null) || (dirParAtt != null) || (defDirAtt != null))
                        {
                            PreDefDir.Add(new PreDefinedDirectories
                            {
                                Directory = dirAtt != null ? dirAtt.Value : "",
                                DirectoryParent = dirParAtt != null ? dirParAtt.Value : "",
                                DefaultDir = defDirAtt != null ? defDirAtt.Value : "",
                            });
                        }
                    }
                }
            }
            // Each value follows the Windows Installer DefaultDir syntax target:source, where a
            // target of "." means the folder uses its parent's location. The source part is built
            // by CreateDefaultDir from the last segment of the folder's real path on this machine;
            // for example, C:\Program Files gives the segment Program Files, which is passed along
            // with TARGETDIR. TempFolder is taken from the TMP variable.
            _defaultDirs = new Dictionary<string, string>
            {
                { "TARGETDIR", "SourceDir" },
                { "CommonAppDataFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKLM("CommonAppDataFolder")), Identifier.TARGETDIR) },
                { "GAC", ".:GLOBAL~1|Global Assembly Cache" },
                { "LocalAppDataFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("LocalAppDataFolder")), Identifier.TARGETDIR) },
                { "MyPicturesFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("MyPicturesFolder")), Identifier.TARGETDIR) },
                { "ProgramFilesFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(GetFolderPath(SpecialFolder.ProgramFiles)), Identifier.TARGETDIR) },
                { "WindowsFolder", "." + ":" + ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.WinDir) },
                { "wwwroot", ".:wwwroot" },
                { "CommonFilesFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(GetFolderPath(SpecialFolder.CommonProgramFiles)), Identifier.TARGETDIR) },
                { "AdminToolsFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKLM("AdminToolsFolder")), Identifier.TARGETDIR) },
                { "ProfilesFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(PathResolver.UserProfilePath),Identifier.TARGETDIR) },
                { "FontsFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("FontsFolder")), Identifier.TARGETDIR) },
                { "System16Folder", ".:System" },
                { "SystemFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(GetFolderPath(SpecialFolder.System)), Identifier.TARGETDIR) },
                { "TempFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(GetEnvironmentVariable("TMP")), Identifier.TARGETDIR) },
                { "TemplateFolder", ".:ShellNew" },
                { "WinSxS", "WinSxS|WinSxS" },
                { "AppDataFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(GetFolderPath(SpecialFolder.ApplicationData)), Identifier.TARGETDIR) },
                { "DesktopFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("DesktopFolder")), Identifier.TARGETDIR) },
                { "FavoritesFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(GetFolderPath(SpecialFolder.Favorites)), Identifier.TARGETDIR) },
                { "NethoodFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("NetHoodFolder")), Identifier.TARGETDIR) },
                { "PersonalFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(GetFolderPath(SpecialFolder.Personal)), Identifier.TARGETDIR) },
                { "PrinthoodFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("PrintHoodFolder")), Identifier.TARGETDIR) },
                { "StartMenuFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("StartMenuFolder")), Identifier.TARGETDIR) },
                { "RecentFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("RecentFolder")), Identifier.TARGETDIR) },
                { "SendToFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("SendToFolder")), Identifier.TARGETDIR) },
                { "ProgramMenuFolder", "." + ":" + DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(GetFolderPath(SpecialFolder.Programs)), Identifier.TARGETDIR) },
                { "StartupFolder", "."+":"+DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(GetFolderPath(SpecialFolder.Startup)), Identifier.TARGETDIR) },
                { "WindowsVolume", "."+":"+DirectoryBase.CreateDefaultDir(ZlpPathHelper.GetFileNameFromFilePath(ShellFoldersResolver.GetShellPathHKCU("WindowsVolume")), Identifier.TARGETDIR) },
            };

            // Identifiers that have a direct counterpart in Environment.SpecialFolder, for callers
            // that resolve them through GetFolderPath.
            _specialFolders = new Dictionary<string, SpecialFolder>
            {
                { "AppDataFolder", SpecialFolder.ApplicationData },
                { "CommonAppDataFolder", SpecialFolder.CommonApplicationData },
                { "CommonFilesFolder", SpecialFolder.CommonProgramFiles },
                { "DesktopFolder", SpecialFolder.DesktopDirectory },
                { "FavoritesFolder", SpecialFolder.Favorites },
                { "LocalAppDataFolder", SpecialFolder.LocalApplicationData },
                { "MyPicturesFolder", SpecialFolder.MyPictures },
                { "PersonalFolder", SpecialFolder.Personal },
                { "ProgramFilesFolder", SpecialFolder.ProgramFiles },
                { "ProgramMenuFolder", SpecialFolder.Programs },
                { "StartMenuFolder", SpecialFolder.StartMenu },
                { "StartupFolder", SpecialFolder.Startup },
                { "SystemFolder", SpecialFolder.System },
                { "TemplateFolder", SpecialFolder.Templates }
            };

            // Keys keep the %WINDIR% token, and the conversion methods expand it before comparing:
            // with WINDIR set to C:\Windows, %WINDIR%\System32 matches C:\Windows\System32.
            _sysDirs = new Dictionary<string, string>
            {

                { "%WINDIR%", "WindowsFolder" },
                { "%WINDIR%\\ShellNew", "TemplateFolder" },
                { "%WINDIR%\\WinSxS", "WinSxS" },
                { "%WINDIR%\\System", "System16Folder" },
                { "%WINDIR%\\System32", "SystemFolder" },
                { "%WINDIR%\\Fonts", "FontsFolder" },
                { "%WINDIR%\\assembly\\GAC", "GAC" },
            };

            _commonDirs = new Dictionary<string, string>();
            if (!_commonDirs.ContainsKey("C:"))
            {
                _commonDirs.Add("C:", "TARGETDIR");
            }
            if (!_commonDirs.ContainsKey("%PROGRAMFILES%"))
            {
                _commonDirs.Add("%PROGRAMFILES%", "ProgramFilesFolder");
            }
            if (!_commonDirs.ContainsKey("%COMMONPROGRAMFILES%"))
            {
                _commonDirs.Add("%COMMONPROGRAMFILES%", "CommonFilesFolder");
            }
            if (!_commonDirs.ContainsKey("%SYSDRIVE%"))
            {
                _commonDirs.Add("%SYSDRIVE%", "TARGETDIR");
            }
            if (!_commonDirs.ContainsKey("%ALLUSERSPROFILE%"))
            {
                _commonDirs.Add("%ALLUSERSPROFILE%", "AllUsersProfile");
            }
            // Shell-folder paths come from the registry at run time, so two of them can coincide;
            // the ContainsKey checks keep Add from throwing on such a repeat.
            if (!_commonDirs.ContainsKey(ShellFoldersResolver.GetShellPathHKLM("StartMenuFolder")))
            {
                _commonDirs.Add(ShellFoldersResolver.GetShellPathHKLM("StartMenuFolder"), "StartMenuFolder");
            }
            if (!_commonDirs.ContainsKey(ShellFoldersResolver.GetShellPathHKLM("ProgramMenuFolder")))
            {
                _commonDirs.Add(ShellFoldersResolver.GetShellPathHKLM("ProgramMenuFolder"), "ProgramMenuFolder");
            }
            if (!_commonDirs.ContainsKey(ShellFoldersResolver.GetShellPathHKLM("AdminToolsFolder")))
            {
                _commonDirs.Add(ShellFoldersResolver.GetShellPathHKLM("AdminToolsFolder"), "AdminToolsFolder");
            }
            if (!_commonDirs.ContainsKey(ShellFoldersResolver.GetShellPathHKLM("StartupFolder")))
            {
                _commonDirs.Add(ShellFoldersResolver.GetShellPathHKLM("StartupFolder"), "StartupFolder");
            }
            if (!_commonDirs.ContainsKey(ShellFoldersResolver.GetShellPathHKLM("CommonAppDataFolder")))
            {
                _commonDirs.Add(ShellFoldersResolver.GetShellPathHKLM("CommonAppDataFolder"), "CommonAppDataFolder");
            }

            // Keys in this collection initializer must be distinct, since each entry goes through
            // Add without a ContainsKey check.
            _userDirs = new Dictionary<string, string>
            {
                { "%TEMP%", "TempFolder" },
                { "%USERPROFILE%", "UserProfileFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("StartMenuFolder"), "StartMenuFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("ProgramMenuFolder"), "ProgramMenuFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("StartupFolder"), "StartupFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("PrintHoodFolder"), "PrintHoodFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("LocalAppDataFolder"), "LocalAppDataFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("DesktopFolder"), "DesktopFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("FavoritesFolder"), "FavoritesFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("MyPicturesFolder"), "MyPicturesFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("NetHoodFolder"), "NetHoodFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("PersonalFolder"), "PersonalFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("RecentFolder"), "RecentFolder" },
                { ShellFoldersResolver.GetShellPathHKCU("SendToFolder"), "SendToFolder" },
            };

            // Concat keeps the order system, common, user; Add throws ArgumentException when one
            // key occurs in more than one table, e.g. an HKLM and an HKCU shell path that resolve
            // to the same string.
            MsiDirs = new Dictionary<string, string>();
            foreach (var item in _sysDirs.Concat(_commonDirs).Concat(_userDirs))
            {
                MsiDirs.Add(item.Key, item.Value);
            }
        }
        /// <summary>
        /// Conversion from Packager path to MSI.
        /// </summary>
        [Obsolete("This is invalid functionality. It should not be used.")]
        public static string PackagerToMsi(string path)
        {
            // Kept so the input is returned unchanged, even when it began with ROOTDRIVE_, if no
            // table key matches.
            string originalPath = path;
            // if it is Root Drive then the Code should change with respect to ROOTDRIVE_C:
            if (path.StartsWith("ROOTDRIVE_"))
            {
                // Takes the prefix up to the first backslash, e.g. ROOTDRIVE_C:\Data\a.txt gives
                // ROOTDRIVE_C:, whose property value then replaces that prefix and its backslash.
                // Such a path must contain a backslash, or Substring receives a negative length
                // and throws.
                string drive = path.Substring(0, path.IndexOf("\\"));
                string propValue = DB.Property[(Identifier)drive].Value;
                path = path.Replace(drive+ "\\",propValue);
            }

            // A key matches when the lower-cased path starts with it, or, for keys containing %,
            // with its expanded form. The order is by raw key length, which for tokens like
            // %WINDIR% differs from the length of the expansion. The query is lazy and runs again
            // for LastOrDefault and for the loop.
            var hits = _msiDirs.Keys.Where(key => (!key.Contains("%") && path.ToLower().StartsWith(key.ToLower())) || (key.Contains("%") && path.ToLower().StartsWith(EnvironmentVariables.TryToExpandEnvVar(key).ToLower()))).OrderBy(key => key.Length);
            string mostSpecificMsiDirKey = hits.LastOrDefault();
            string mostSpecificMsiDirPath = (mostSpecificMsiDirKey != null && mostSpecificMsiDirKey.Contains("%") ? EnvironmentVariables.TryToExpandEnvVar(mostSpecificMsiDirKey) : mostSpecificMsiDirKey);

            // Rechecks every hit by expanded length and keeps the longest, with ties going to the
            // first one met. With no hits the body never runs, so the null key is never
            // dereferenced. Example for C:\Windows\System32\a.dll with WINDIR = C:\Windows: hits
            // include C: (2), %WINDIR% (10) and %WINDIR%\System32 (19), and the last wins.
            foreach (string key in hits)
            {
                int tempLength = (mostSpecificMsiDirKey.Contains("%") ? EnvironmentVariables.TryToExpandEnvVar(mostSpecificMsiDirKey).Length : mostSpecificMsiDirKey.Length);
                int keyLength = (key.Contains("%") ? EnvironmentVariables.TryToExpandEnvVar(key).Length : key.Length);
                if (tempLength < keyLength)
                {
                    mostSpecificMsiDirKey = key;
                    mostSpecificMsiDirPath = (mostSpecificMsiDirKey.Contains("%") ? EnvironmentVariables.TryToExpandEnvVar(mostSpecificMsiDirKey) : mostSpecificMsiDirKey);
                }
            }
            if (mostSpecificMsiDirKey != null && !string.IsNullOrEmpty(mostSpecificMsiDirPath))
            {
                // Starting where the matched path first occurs, every later occurrence is replaced
                // by its identifier, so the example becomes SystemFolder\a.dll.
                return ReplaceString(path, mostSpecificMsiDirPath, MsiDirs[mostSpecificMsiDirKey], path.IndexOf(mostSpecificMsiDirPath, 0, StringComparison.InvariantCultureIgnoreCase));
            }

            return originalPath;
        }

        /// <summary>
        /// Conversion from MSI path to packager path.
        /// </summary>
        public static string MsiToPackager(string path)
        {
            // Matches on the directory identifier, the value, as a plain prefix, then Max picks
            // the greatest key under the default string comparer, or null when nothing matches.
            // Several keys share one value, e.g. C: and %SYSDRIVE% both map to TARGETDIR, so Max
            // decides which path is substituted.
            string mostSpecificMsiDirKey = _msiDirs.Where(entry => path.ToLower().StartsWith(entry.Value.ToLower())).Select(entry => entry.Key).Max();
            string matchingDirectoryId = (mostSpecificMsiDirKey == null ? "" : MsiDirs[mostSpecificMsiDirKey]);
            string matchingDirectoryPath = (mostSpecificMsiDirKey == null ? "" : (mostSpecificMsiDirKey.Contains("%") ? EnvironmentVariables.TryToExpandEnvVar(mostSpecificMsiDirKey) : mostSpecificMsiDirKey));
            
            if (mostSpecificMsiDirKey != null)
            {
                // The identifier is replaced by the key, expanded if it holds a token:
                // SystemFolder\a.dll becomes C:\Windows\System32\a.dll when WINDIR is C:\Windows.
                return ReplaceString(path, matchingDirectoryId, $"{matchingDirectoryPath}", path.IndexOf(matchingDirectoryId, 0, StringComparison.InvariantCultureIgnoreCase));
            }
            return path;
        }
        public static bool IsUnderUserDir(string path)
        {

            // Unlike the conversions, this comparison is case-sensitive. A path counts as under a
            // user directory when it starts with any user key, or with the expansion of a key
            // containing %.
            return _userDirs.Keys.Where(key => (!key.Contains("%") && path.StartsWith(key)) || (key.Contains("%") && path.StartsWith(EnvironmentVariables.TryToExpandEnvVar(key)))).Count() > 0 ? true : false;
        }
        #region MSI methods
        /// <summary>
        /// Replaces a string a specific number of times at a specific starting point.
        /// </summary>
        /// <param name="inputStr">The string to modify..</param>
        /// <param name="searchStr">The substring that is supposed to be replaced.</param>
        /// <param name="replaceStr">The substring that is supposed to replace the searchStr.</param>
        /// <param name="startIndex">The starting index for the replacements.</param>
        private static string ReplaceString(string inputStr, string searchStr, string replaceStr, int startIndex)
        {
            // Null or empty input or search text, or a null replacement, returns the input as it
            // is; without this guard, an empty search string would match at every index.
            if (string.IsNullOrEmpty(inputStr) || string.IsNullOrEmpty(searchStr) || replaceStr is null)
            {
                return inputStr;
            }
            // The search is case-insensitive and begins at startIndex, so text before that point
            // is never touched.
            int pos = inputStr.IndexOf(searchStr, startIndex, StringComparison.InvariantCultureIgnoreCase);
            if (pos != -1)
            {
                // Recurses once per occurrence, and the next search starts just past the inserted
                // text, so a replacement that contains the search string is not replaced again.
                // Example: (C:\Windows\a, C:\Windows, WindowsFolder, 0) gives WindowsFolder\a,
                // then searches from 13 and stops.
                return ReplaceString(
                    inputStr.Remove(pos, searchStr.Length).Insert(pos, replaceStr),
                    searchStr,
                    replaceStr,
                    (pos + replaceStr.Length));
            }
            return inputStr;
        }
        #endregion
    }
}
