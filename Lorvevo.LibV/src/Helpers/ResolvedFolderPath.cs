/*
 * Turns a folder reference into a file-system path. The constructor normalizes the alias. A
 * '[{Name}{sep}]rest' form is rewritten by TranslateFolderAlias into 'FOLDERID_Name+sep+rest'
 * using the legacy-name table, while an alias starting with '%' passes through unchanged. Reading
 * FullPath splits that string into a folder id, a separator and a trailing path. It resolves the
 * id through SHGetKnownFolderPath (using the name-to-GUID table), environment-variable expansion
 * or a few fixed 'LibV-' names, then runs ApplySeparator on the result. Resolved known-folder and
 * '%%' paths are cached in a field, so later reads skip the native call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Lorvevo.LibV;

namespace Helpers
{
    internal sealed class ResolvedFolderPath
    {
        #region Internal Types
        #region Strings Names
        /// <summary>
        /// Maps legacy folder names, spaces included, to keys of KnownFolderIds; each value here is
        /// such a key. Lookup is by exact, case-sensitive match and happens in TranslateFolderAlias
        /// before spaces are stripped. So 'My Music' matches here, while an unlisted 'Program
        /// Files' only becomes 'ProgramFiles'.
        /// </summary>
        private static Dictionary<string, string> FolderNameAliases = new Dictionary<string, string> {
                {"Common AppData", "ProgramData"},
                {"CommonRingtones", "PublicRingtones"},
                {"Common Administrative Tools", "CommonAdminTools"},
                {"AppData", "RoamingAppData"},
                {"Administrative Tools", "AdminTools"},
                {"Personal", "Documents"},
                {"My Music", "Music"},
                {"My Pictures", "Pictures"},
                {"Searches", "SavedSearches"},
                {"My Video", "Videos"},
                { "Common Desktop", "PublicDesktop" },
                { "Common Documents", "PublicDocuments" },
                { "CommonDownloads", "PublicDownloads" },
                { "CommonMusic", "PublicMusic" },
                { "CommonPictures", "PublicPictures" },
                { "CommonVideo", "PublicVideos" },
            };
        #endregion

        #region Strings To GUIDs
        /// <summary>
        /// Keys are the names that follow the 'FOLDERID_' prefix in a translated alias; values are
        /// the known-folder identifiers passed to SHGetKnownFolderPath. A name missing here makes
        /// FullPath return the alias unchanged.
        /// </summary>
        private static Dictionary<string, Guid> KnownFolderIds = new Dictionary<string, Guid> {
                {"AddNewPrograms", new Guid("de61d971-5ebc-4f02-a3a9-6c82895e5c04")},
                {"AdminTools", new Guid("724EF170-A42D-4FEF-9F26-B60E846FBA4F")},
                {"AppUpdates", new Guid("a305ce99-f527-492b-8b1a-7e76fa98d6e4")},
                {"CDBurning", new Guid("9E52AB10-F80D-49DF-ACB8-4330F5687855")},
                {"ChangeRemovePrograms", new Guid("df7266ac-9274-4867-8d55-3bd661de872d")},
                {"CommonAdminTools", new Guid("D0384E7D-BAC3-4797-8F14-CBA229B392B5")},
                {"CommonOEMLinks", new Guid("C1BAE2D0-10DF-4334-BEDD-7AA20B227A9D")},
                {"CommonPrograms", new Guid("0139D44E-6AFE-49F2-8690-3DAFCAE6FFB8")},
                {"CommonStartMenu", new Guid("A4115719-D62E-491D-AA7C-E74B8BE3B067")},
                {"CommonStartup", new Guid("82A5EA35-D9CD-47C5-9629-E15D2F714E6E")},
                {"CommonTemplates", new Guid("B94237E7-57AC-4347-9151-B08C6C32D1F7")},
                {"ComputerFolder", new Guid("0AC0837C-BBF8-452A-850D-79D08E667CA7")},
                {"ConflictFolder", new Guid("4bfefb45-347d-4006-a5be-ac0cb0567192")},
                {"ConnectionsFolder", new Guid("6F0CD92B-2E97-45D1-88FF-B0D186B8DEDD")},
                {"Contacts", new Guid("56784854-C6CB-462b-8169-88E350ACB882")},
                {"ControlPanelFolder", new Guid("82A74AEB-AEB4-465C-A014-D097EE346D63")},
                {"Cookies", new Guid("2B0F765D-C0E9-4171-908E-08A611B84FF6")},
                {"Desktop", new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641")},
                {"DeviceMetadataStore", new Guid("5CE4A5E9-E4EB-479D-B89F-130C02886155")},
                {"Documents", new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7")},
                {"DocumentsLibrary", new Guid("7B0DB17D-9CD2-4A93-9733-46CC89022E7C")},
                {"Downloads", new Guid("374DE290-123F-4565-9164-39C4925E467B")},
                {"Favorites", new Guid("1777F761-68AD-4D8A-87BD-30B759FA33DD")},
                {"Fonts", new Guid("FD228CB7-AE11-4AE3-864C-16F3910AB8FE")},
                {"Games", new Guid("CAC52C1A-B53D-4edc-92D7-6B2E8AC19434")},
                {"GameTasks", new Guid("054FAE61-4DD8-4787-80B6-090220C4B700")},
                {"History", new Guid("D9DC8A3B-B784-432E-A781-5A1130A75963")},
                {"ImplicitAppShortcuts", new Guid("BCB5256F-79F6-4CEE-B725-DC34E402FD46")},
                {"InternetCache", new Guid("352481E8-33BE-4251-BA85-6007CAEDCF9D")},
                {"InternetFolder", new Guid("4D9F7874-4E0C-4904-967B-40B0D20C3E4B")},
                {"Libraries", new Guid("1B3EA5DC-B587-4786-B4EF-BD1DC332AEAE")},
                {"Links", new Guid("bfb9d5e0-c6a9-404c-b2b2-ae6db6af4968")},
                {"LocalAppData", new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091")},
                {"LocalAppDataLow", new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16")},
                {"LocalizedResourcesDir", new Guid("2A00375E-224C-49DE-B8D1-440DF7EF3DDC")},
                {"Music", new Guid("4BD8D571-6D19-48D3-BE97-422220080E43")},
                {"MusicLibrary", new Guid("2112AB0A-C86A-4FFE-A368-0DE96E47012E")},
                {"NetHood", new Guid("C5ABBF53-E17F-4121-8900-86626FC2C973")},
                {"NetworkFolder", new Guid("D20BEEC4-5CA8-4905-AE3B-BF251EA09B53")},
                {"OriginalImages", new Guid("2C36C0AA-5812-4b87-BFD0-4CD0DFB19B39")},
                {"PhotoAlbums", new Guid("69D2CF90-FC33-4FB7-9A0C-EBB0F0FCB43C")},
                {"Pictures", new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB")},
                {"PicturesLibrary", new Guid("A990AE9F-A03B-4E80-94BC-9912D7504104")},
                {"Playlists", new Guid("DE92C1C7-837F-4F69-A3BB-86E631204A23")},
                {"PrintersFolder", new Guid("76FC4E2D-D6AD-4519-A663-37BD56068185")},
                {"PrintHood", new Guid("9274BD8D-CFD1-41C3-B35E-B13F55A758F4")},
                {"Profile", new Guid("5E6C858F-0E22-4760-9AFE-EA3317B67173")},
                {"ProgramData", new Guid("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97")},
                {"ProgramFiles", new Guid("905e63b6-c1bf-494e-b29c-65b732d3d21a")},
                {"ProgramFilesX64", new Guid("6D809377-6AF0-444b-8957-A3773F02200E")},
                {"ProgramFilesX86", new Guid("7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E")},
                {"ProgramFilesCommon", new Guid("F7F1ED05-9F6D-47A2-AAAE-29D317C6F066")},
                {"ProgramFilesCommonX64", new Guid("6365D5A7-0F0D-45E5-87F6-0DA56B6A4F7D")},
                {"ProgramFilesCommonX86", new Guid("DE974D24-D9C6-4D3E-BF91-F4455120B917")},
                {"Programs", new Guid("A77F5D77-2E2B-44C3-A6A2-ABA601054A51")},
                {"Public", new Guid("DFDF76A2-C82A-4D63-906A-5644AC457385")},
                {"PublicDesktop", new Guid("C4AA340D-F20F-4863-AFEF-F87EF2E6BA25")},
                {"PublicDocuments", new Guid("ED4824AF-DCE4-45A8-81E2-FC7965083634")},
                {"PublicDownloads", new Guid("3D644C9B-1FB8-4f30-9B45-F670235F79C0")},
                {"PublicGameTasks", new Guid("DEBF2536-E1A8-4c59-B6A2-414586476AEA")},
                {"PublicLibraries", new Guid("48DAF80B-E6CF-4F4E-B800-0E69D84EE384")},
                {"PublicMusic", new Guid("3214FAB5-9757-4298-BB61-92A9DEAA44FF")},
                {"PublicPictures", new Guid("B6EBFB86-6907-413C-9AF7-4FC2ABF07CC5")},
                {"PublicRingtones", new Guid("E555AB60-153B-4D17-9F04-A5FE99FC15EC")},
                {"PublicVideos", new Guid("2400183A-6185-49FB-A2D8-4A392A602BA3")},
                {"QuickLaunch", new Guid("52a4f021-7b75-48a9-9f6b-4b87a210bc8f")},
                {"Recent", new Guid("AE50C081-EBD2-438A-8655-8A092E34987A")},
                {"RecordedTVLibrary", new Guid("1A6FDBA2-F42D-4358-A798-B74D745926C5")},
                {"RecycleBinFolder", new Guid("B7534046-3ECB-4C18-BE4E-64CD4CB7D6AC")},
                {"ResourceDir", new Guid("8AD10C31-2ADB-4296-A8F7-E4701232C972")},
                {"Ringtones", new Guid("C870044B-F49E-4126-A9C3-B52A1FF411E8")},
                {"RoamingAppData", new Guid("3EB685DB-65F9-4CF6-A03A-E3EF65729F3D")},
                {"SampleMusic", new Guid("B250C668-F57D-4EE1-A63C-290EE7D1AA1F")},
                {"SamplePictures", new Guid("C4900540-2379-4C75-844B-64E6FAF8716B")},
                {"SamplePlaylists", new Guid("15CA69B3-30EE-49C1-ACE1-6B5EC372AFB5")},
                {"SampleVideos", new Guid("859EAD94-2E85-48AD-A71A-0969CB56A6CD")},
                {"SavedGames", new Guid("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4")},
                {"SavedSearches", new Guid("7d1d3a04-debb-4115-95cf-2f29da2920da")},
                {"SEARCH_CSC", new Guid("ee32e446-31ca-4aba-814f-a5ebd2fd6d5e")},
                {"SEARCH_MAPI", new Guid("98ec0e18-2098-4d44-8644-66979315a281")},
                {"SearchHome", new Guid("190337d1-b8ca-4121-a639-6d472d16972a")},
                {"SendTo", new Guid("8983036C-27C0-404B-8F08-102D10DCFD74")},
                {"SidebarDefaultParts", new Guid("7B396E54-9EC5-4300-BE0A-2482EBAE1A26")},
                {"SidebarParts", new Guid("A75D362E-50FC-4fb7-AC2C-A8BEAA314493")},
                {"StartMenu", new Guid("625B53C3-AB48-4EC1-BA1F-A1EF4146FC19")},
                {"Startup", new Guid("B97D20BB-F46A-4C97-BA10-5E3608430854")},
                {"SyncManagerFolder", new Guid("43668BF8-C14E-49B2-97C9-747784D784B7")},
                {"SyncResultsFolder", new Guid("289a9a43-be44-4057-a41b-587a76d7e7f9")},
                {"SyncSetupFolder", new Guid("0F214138-B1D3-4a90-BBA9-27CBC0C5389A")},
                {"System", new Guid("1AC14E77-02E7-4E5D-B744-2EB1AE5198B7")},
                {"SystemX86", new Guid("D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27")},
                {"Templates", new Guid("A63293E8-664E-48DB-A079-DF759E0509F7")},
                {"TreeProperties", new Guid("5b3749ad-b49f-49c1-83eb-15370fbd4882")},
                {"UserPinned", new Guid("9E3995AB-1F9C-4F13-B827-48B24B6C7174")},
                {"UserProfiles", new Guid("0762D272-C50A-4BB0-A382-697DCD729B80")},
                {"UsersFiles", new Guid("f3ce0f7c-4901-4acc-8648-d5d44b04ef8f")},
                {"Videos", new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC")},
                {"VideosLibrary", new Guid("491E922F-5643-4AF4-A7EB-4E7A138D8174")},
                {"Windows", new Guid("F38BF404-1D43-42F2-9305-67DE0B28FC23")}
            };
        #endregion
        #endregion Internal Types

        #region Fields
        /// <summary>
        /// Cache for FullPath; null means not yet resolved. Besides the internal setter, only the
        /// known-folder and '%%' branches fill it, so 'LibV-' results and unresolved aliases are
        /// recomputed on each read.
        /// </summary>
        private string fullPath;
        private string staticPath;
        private string alias;

        private ParseContext parseContext;
        #endregion Fields

        #region Constructors
        /// <summary>
        /// Initializes a new instance of ResolvedFolderPath
        /// </summary>
        /// <param name="shortPath">Original path</param>
        /// <param name="alias">Alias/Variable</param>
        public ResolvedFolderPath(string shortPath, string alias, ParseContext parseContext)
        {
            // StaticPath keeps the untranslated input. When alias is null or empty, the path
            // itself is translated instead, so shortPath must then be non-null, because
            // TranslateFolderAlias calls StartsWith on it.
            this.StaticPath = shortPath;

            // An alias that starts with '%' is kept as it is, so "%%VAR%%" is later expanded by
            // FullPath. A null alias falls through to the null-or-empty branch.
            if (alias != null && alias.StartsWith("%"))
                this.Alias = alias;
            else if (string.IsNullOrEmpty(alias))
                this.Alias = TranslateFolderAlias(shortPath);
            else
                this.Alias = TranslateFolderAlias(alias);

            this.ParseContext = parseContext;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Full path
        /// </summary>
        public string FullPath
        {
            get
            {
                // Nothing can be resolved from a null or empty alias, so it is handed back as it
                // is.
                if (string.IsNullOrEmpty(this.Alias))
                    return this.Alias;

                // A value cached by an earlier read or set through the internal setter wins over
                // re-resolution, even if Alias has been changed since.
                if (this.fullPath != null)
                    return this.fullPath;

                var folderId = this.Alias;
                var sep = "";
                var rest = "";

                // first, split the folder name on its value, and determine the separator and the 'rest'
                if (folderId.Contains("+"))
                {
                    // Two parts means name+sep. Three parts means name+sep+rest, and the rest
                    // keeps any further '+' characters.
                    var split = folderId.Split(new[] { '+' }, 3);
                    // For 'FOLDERID_RoamingAppData+/' this gives folderId
                    // 'FOLDERID_RoamingAppData' and sep '/'; for 'FOLDERID_RoamingAppData+/+\x'
                    // the third part '\x' becomes rest.
                    if (split.Length == 2)
                    {
                        folderId = split[0];
                        sep = split[1];
                    }
                    else
                    {
                        folderId = split[0];
                        sep = split[1];
                        rest = split[2];
                    }
                }

                // A backslash left in the id, as in 'FOLDERID_Documents\Sub' or '%%TEMP%%\logs',
                // splits it so the id is 'FOLDERID_Documents' and rest becomes '\Sub'. This
                // assignment replaces any rest taken from the '+' split.
                if (folderId.Contains("\\"))
                {
                    var split = folderId.Split(new[] { '\\' }, 2);
                    if (split.Length == 2)
                    {
                        folderId = split[0];
                        rest = "\\" + split[1];
                    }
                }

                // none of the following can have any directories hanging off it
                if (folderId.StartsWith("LibV-"))
                {
                    // Only these three names are handled, and their results are returned without
                    // caching or separator handling. Any other 'LibV-' id matches neither branch
                    // below and ends up returned as the alias.
                    switch (folderId)
                    {
                        case "LibV-PackageRoot":
                            return "Not specified.";
                        case "LibV-SID":
                            return VariableParser.CurrentSid;
                        case "LibV-ComputerName":
                            return Environment.MachineName;
                    }
                }

                // this one is easy and resolves the variable as is.
                if (folderId.StartsWith("FOLDERID_"))
                {
                    // 'FOLDERID_Documents' becomes 'Documents', the key into KnownFolderIds.
                    folderId = folderId.Substring("FOLDERID_".Length);

                    if (!KnownFolderIds.ContainsKey(folderId)) return this.Alias;
                    var stringPathPtr = IntPtr.Zero;

                    // A nonzero HRESULT means the folder could not be resolved, so the alias is
                    // returned uncached and the next read tries again.
                    if (SHGetKnownFolderPath(KnownFolderIds[folderId], 0, IntPtr.Zero, out stringPathPtr) != 0)
                        return this.Alias;

                    // The shell allocates the returned string with the COM task allocator, so it
                    // is copied into a managed string first and then released with FreeCoTaskMem.
                    var stringPath = Marshal.PtrToStringUni(stringPathPtr);
                    Marshal.FreeCoTaskMem(stringPathPtr);

                    // rest is appended before the separator is applied, so with sep '/' a resolved
                    // folder plus '\x' comes out with forward slashes throughout.
                    this.fullPath = ApplySeparator(stringPath + rest, sep);
                    return this.fullPath;
                }

                // for the 'advanced' version of filepath (non API related).
                if (folderId.StartsWith("%%"))
                {
                    // '%%TEMP%%' becomes '%TEMP%', the form ExpandEnvironmentVariables
                    // understands; variables it does not know are left in place by that call.
                    folderId = folderId.Replace("%%", "%");
                    folderId = Environment.ExpandEnvironmentVariables(folderId);

                    this.fullPath = ApplySeparator(folderId + rest, sep);
                    return this.fullPath;
                }

                // Anything that is neither a 'FOLDERID_' nor a '%%' id, including a plain path,
                // comes back unchanged, with no separator applied.
                return this.Alias;//There's no path to return.
            }
            // Setting null clears the cache so the next read resolves again; any other value is
            // returned by later reads as long as Alias is non-empty.
            internal set
            {
                this.fullPath = value;
            }
        }

        /// <summary>
        /// Static representation of the path with aliases/variables
        /// </summary>
        public string StaticPath
        {
            get { return this.staticPath; }
            private set { this.staticPath = value; }
        }

        /// <summary>
        /// Alias
        /// </summary>
        public string Alias
        {
            get { return this.alias; }
            internal set { this.alias = value; }
        }

        public ParseContext ParseContext
        {
            get { return this.parseContext; }
            private set { this.parseContext = value; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Translates a folder alias such as '[{Personal}]' or '[{AppData}{/}]' into a 'FOLDERID_' name that is resolved with SHGetKnownFolderPath,
        /// optionally followed by a separator and the rest of the path.
        /// </summary>
        /// <param name="str">The parameter to convert</param>
        private string TranslateFolderAlias(string str)
        {
            // Only bracketed aliases such as '[{Personal}]' are translated; anything else,
            // including '%' forms and plain paths, is returned unchanged.
            if (!str.StartsWith("[{"))
                return str;

            // The first "}]" ends the alias.
            var firstClose = str.IndexOf("}]", StringComparison.InvariantCultureIgnoreCase);
            if (firstClose == -1)
                return str;

            // Because '}]' was found, the string is at least firstClose + 2 long, so rest is
            // whatever follows the closing brackets and may be empty: '[{Personal}]\Sub' gives
            // rest '\Sub'.
            var rest = str.Length > firstClose + 1 ? str.Substring(firstClose + 2) : "";
            // From here str holds only the bracketed part, e.g. '[{AppData}{/}]', and trimming '['
            // and ']' leaves '{AppData}{/}'.
            str = str.Substring(0, firstClose + 2);
            str = str.Trim('[', ']');

            // The split on '}{' turns '{AppData}{/}' into '{AppData' and '/}', and the loop below
            // trims the leftover braces to give 'AppData' and '/'.
            var splitStr = str.Split(new[] { "}{" }, StringSplitOptions.RemoveEmptyEntries);

            for (var i = 0; i < splitStr.Length; i++)
                splitStr[i] = splitStr[i].Trim('{', '}');

            // The legacy-name lookup uses the name with its spaces, so 'My Video' maps to
            // 'Videos'. Spaces are removed only afterwards, which affects names not in the table.
            if (FolderNameAliases.ContainsKey(splitStr[0]))
                splitStr[0] = FolderNameAliases[splitStr[0]];

            splitStr[0] = splitStr[0].Replace(" ", "");
            // With a single part, rest is appended directly: '[{Personal}]\Sub' becomes
            // 'FOLDERID_Documents\Sub', which FullPath later splits at the backslash. '[{}]'
            // yields an empty name and so 'FOLDERID_', which FullPath cannot look up.
            if (splitStr.Length == 1)
            {
                if (string.IsNullOrEmpty(rest))
                    return "FOLDERID_" + splitStr[0];

                return "FOLDERID_" + splitStr[0] + (rest);
            }

            // Only the second part is used as the separator, and any further '{...}' parts are
            // dropped. '[{AppData}{/}]' becomes 'FOLDERID_RoamingAppData+/'.
            if (string.IsNullOrEmpty(rest))
                return "FOLDERID_" + splitStr[0] + "+" + splitStr[1];

            // The result has the form FOLDERID_name+sep+rest, which FullPath splits on '+' into at
            // most three parts, so a '+' inside the rest is kept.
            return "FOLDERID_" + splitStr[0] + "+" + splitStr[1] + "+" + rest;
        }

        /// <summary>
        /// Returns an HRESULT, zero on success. Flags 0 asks for the default behavior, and a zero
        /// token means the current user; the path comes back through pszPath as a COM-allocated
        /// string.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int SHGetKnownFolderPath(
               [MarshalAs(UnmanagedType.LPStruct)]
                Guid rfid,
               uint dwFlags,
               IntPtr hToken,
               out IntPtr pszPath);

        #endregion



        /// <summary>
        /// Returns zero on failure; otherwise it returns a character count, which GetShortPath only
        /// tests against zero.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetShortPathNameW([MarshalAs(UnmanagedType.LPTStr)] string lpszLongPath, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpdzShortPath, int cchBuffer);
        /// <summary>
        /// Gets the short form of a path. A \\?\ is added in the beginning of the path, to allow for paths > 260 chars.
        /// </summary>
        /// <param name="path"></param>
        /// <returns>Short path, or the original path when it cannot be shortened</returns>
        private static string GetShortPath(string path)
        {
            var res = 0;
            // Room for 4048 characters; the capacity is passed as the buffer size.
            var shortPathBuilder = new StringBuilder(4048);

            // A local path 'C:\Data' is sent as '\\?\C:\Data'. A UNC path '\\server\share' loses
            // one leading backslash and becomes '\\?\UNC\server\share'.
            if (!path.StartsWith(@"\\"))
                res = GetShortPathNameW(@"\\?\" + path, shortPathBuilder, shortPathBuilder.Capacity);
            else
                res = GetShortPathNameW(@"\\?\UNC" + path.Substring(1), shortPathBuilder, shortPathBuilder.Capacity);

            if (res != 0)
            {
                var shortPath = shortPathBuilder.ToString();
                // The prefix is stripped again. '\\?\UNC\server\share' keeps its text from the
                // backslash at index 7 and regains one backslash to give '\\server\share', while a
                // local result drops the four-character '\\?\'.
                if (shortPath.StartsWith(@"\\?\UNC\"))
                    return @"\" + shortPath.Substring(7);
                return shortPath.Substring(4);
            }
            // On failure the input path is returned unchanged.
            return path;
        }
        /// <summary>
        /// Applies the separator code taken from the alias to a resolved path. Any code not listed,
        /// including the empty string when the alias had no '+', leaves the path unchanged.
        /// </summary>
        private string ApplySeparator(string path, string sep)
        {
            switch (sep)
            {
                case "/":
                    path = path.Replace(@"\", "/");
                    break;
                case "|":
                    path = path.Replace(@"\", "|");
                    break;
                case "?":
                    // Replaces the drive-letter colon: 'C:\Data' becomes 'C?\Data'. Paths of two
                    // characters or fewer, or without a colon in the second position, are left
                    // alone.
                    if (path.Length > 2 && path[1].Equals(':'))
                        path = path.Substring(0, 1) + "?" + path.Substring(2);
                    break;
                case "w"://wow64
                    // Inserts '?' right after the first backslash: 'C:\Windows' becomes
                    // 'C:\?Windows'; a path with no backslash is unchanged.
                    var backslashIndex = path.IndexOf('\\');
                    if (backslashIndex > -1)
                        path = path.Insert(backslashIndex + 1, "?");
                    break;
                case "~":
                    // Replaces the path with its short form through GetShortPath, which falls back
                    // to the original path when the native call reports failure.
                    path = GetShortPath(path);
                    break;
            }

            return path;
        }

    }
}
