/*
 * Holds, for each SFT file format version, the tables that map numeric folder ids and one
 * non-numeric key to the placeholder tokens used by that format, along with per-instance forward
 * and reverse string dictionaries and caches. Callers reach an instance only through the static
 * Version method, which reads a shared per-version dictionary, so every caller asking for the same
 * version gets the same object and shares its caches. Each instance fills its own state through
 * LoadIntermediateValues during construction. GetParserItems then hands out a new array holding
 * the instance's parser items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Principal;
using LorveVo.LibV.Structures;

namespace LorveVo.LibV
{
    public partial class IntermediateValueManager
    {
        #region Constants (including string mappings for SoftGrid 3, AppV 4.5 and AppV 4.6 sigmatypes)

        /// <summary>
        /// Softgrid 3 table: eight ids whose tokens use angle brackets rather than the percent form
        /// used by every other table here. Ids found in the later tables, such as 0x0019, 0x0028
        /// and the 0x5000 block, have no entry in this table, so it holds no token for them.
        /// </summary>
        private static readonly CsidlPair[] Softgrid3CsidlMappings = new[]
                                                                         {
                                                                             new CsidlPair(0x0000, "<Application Data>"),
                                                                             new CsidlPair(0x0010, "<Desktop>"),
                                                                             new CsidlPair(0x0020, "<Programs>"),
                                                                             new CsidlPair(0x0024, "<Windows>"),
                                                                             new CsidlPair(0x0025, "<All Users Everyone>"),
                                                                             new CsidlPair(0x0026, "<ProgramFiles>"),
                                                                             new CsidlPair(0x002b, "<System>"),
                                                                             new CsidlPair(0x0488, "<Temp>"),
                                                                         };

        /// <summary>
        /// Besides numeric ids, each format also maps SoftgridKeys.AmbiguousApplicationData to a
        /// token. Here that token is the same one given to id 0x0000 in the table above, so both
        /// routes end in &lt;Application Data&gt;.
        /// </summary>
        private static readonly NonCsidlPair[] Softgrid3NonCsidlMappings = new[]
                                                                               {
                                                                                   new NonCsidlPair(SoftgridKeys.AmbiguousApplicationData, "<Application Data>"),
                                                                               };

        /// <summary>
        /// AppV 4.5 table. Here 0x0023 gives %System64%, 0x0028 gives %ProgramFiles64% and 0x002b
        /// gives %System%. Every id and every token appears exactly once, so the table can be read
        /// one-to-one in either direction. Ids 0x5000 to 0x500e form a contiguous block of per-user
        /// folder tokens, repeated unchanged in the three tables that follow.
        /// </summary>
        private static readonly CsidlPair[] AppV45CsidlMappings = new[]
                                                                       {
                                                                           new CsidlPair(0x0000, "%ApplicationData%"),

                                                                           new CsidlPair(0x0010, "%Desktop%"),
                                                                           new CsidlPair(0x0019, "%CommonFiles%"),
                                                                           new CsidlPair(0x0020, "%Programs%"),
                                                                           new CsidlPair(0x0023, "%System64%"),
                                                                           new CsidlPair(0x0024, "%Windows%"),
                                                                           new CsidlPair(0x0025, "%AllUsersEverywhere%"),
                                                                           new CsidlPair(0x0026, "%ProgramFiles%"),
                                                                           new CsidlPair(0x0028, "%ProgramFiles64%"),
                                                                           new CsidlPair(0x002b, "%System%"),
                                                                           new CsidlPair(0x0036, "%ProgramW6432%"),
                                                                           new CsidlPair(0x0040, "%ProgramX86%"),
                                                                           new CsidlPair(0x0041, "%SystemX86%"),
                                                                           new CsidlPair(0x0042, "%TempX86%"),
                                                                           new CsidlPair(0x0043, "%CommonFilesX86%"),
                                                                           new CsidlPair(0x0044, "%System32%"),
                                                                           new CsidlPair(0x0046, "%WindowsVolume%"),
                                                                           new CsidlPair(0x0080, "%LocalApplicationData%"),
                                                                           new CsidlPair(0x0488, "%Temp%"),

                                                                           new CsidlPair(0x5000, "%UserProfile%"),
                                                                           new CsidlPair(0x5001, "%UserPersonal%"),
                                                                           new CsidlPair(0x5002, "%UserFavorites%"),
                                                                           new CsidlPair(0x5003, "%UserAppDataRoaming%"),
                                                                           new CsidlPair(0x5004, "%UserAppDataLocal%"),
                                                                           new CsidlPair(0x5005, "%UserAppDataLocalLow%"),
                                                                           new CsidlPair(0x5006, "%UserInternetHistory%"),
                                                                           new CsidlPair(0x5007, "%UserRecent%"),
                                                                           new CsidlPair(0x5008, "%UserStartMenu%"),
                                                                           new CsidlPair(0x5009, "%UserStartMenuPrograms%"),
                                                                           new CsidlPair(0x500a, "%UserStartMenuProgramsCommon%"),
                                                                           new CsidlPair(0x500b, "%UserTemplates%"),
                                                                           new CsidlPair(0x500c, "%UserInternetCache%"),
                                                                           new CsidlPair(0x500d, "%UserCookies%"),
                                                                           new CsidlPair(0x500e, "%UserDesktop%"),
                                                                       };
        /// <summary>
        /// The non-numeric key gets %ApplicationData%, the same token as id 0x0000 in
        /// AppV45CsidlMappings.
        /// </summary>
        private static readonly NonCsidlPair[] AppV45NonCsidlMappings = new NonCsidlPair[]
                                                                             {
                                                                                 new NonCsidlPair(SoftgridKeys.AmbiguousApplicationData, "%ApplicationData%"),
                                                                             };

        /// <summary>
        /// AppV 4.6 x64 table. It differs from the 4.5 table in three rows: 0x0023 gives %System%,
        /// 0x0028 gives %ProgramFiles% (the same token as 0x0026), and 0x002b gives %System32% (the
        /// same token as 0x0044). Because two tokens each appear under two ids, a lookup from token
        /// back to id cannot tell those ids apart. Any map keyed by token must allow for the
        /// repeat, since Add on a SortedList or Dictionary throws on a duplicate key.
        /// </summary>
        private static readonly CsidlPair[] AppV46x64CsidlMappings = new[]
                                                                         {
                                                                             new CsidlPair(0x0000, "%ApplicationData%"),

                                                                             new CsidlPair(0x0010, "%Desktop%"),
                                                                             new CsidlPair(0x0019, "%CommonFiles%"),
                                                                             new CsidlPair(0x0020, "%Programs%"),
                                                                             new CsidlPair(0x0023, "%System%"),
                                                                             new CsidlPair(0x0024, "%Windows%"),
                                                                             new CsidlPair(0x0025, "%AllUsersEverywhere%"),
                                                                             new CsidlPair(0x0026, "%ProgramFiles%"),
                                                                             new CsidlPair(0x0028, "%ProgramFiles%"),
                                                                             new CsidlPair(0x002b, "%System32%"),
                                                                             new CsidlPair(0x0036, "%ProgramW6432%"),
                                                                             new CsidlPair(0x0040, "%ProgramX86%"),
                                                                             new CsidlPair(0x0041, "%SystemX86%"),
                                                                             new CsidlPair(0x0042, "%TempX86%"),
                                                                             new CsidlPair(0x0043, "%CommonFilesX86%"),
                                                                             new CsidlPair(0x0044, "%System32%"),
                                                                             new CsidlPair(0x0046, "%WindowsVolume%"),
                                                                             new CsidlPair(0x0080, "%LocalApplicationData%"),
                                                                             new CsidlPair(0x0488, "%Temp%"),

                                                                             new CsidlPair(0x5000, "%UserProfile%"),
                                                                             new CsidlPair(0x5001, "%UserPersonal%"),
                                                                             new CsidlPair(0x5002, "%UserFavorites%"),
                                                                             new CsidlPair(0x5003, "%UserAppDataRoaming%"),
                                                                             new CsidlPair(0x5004, "%UserAppDataLocal%"),
                                                                             new CsidlPair(0x5005, "%UserAppDataLocalLow%"),
                                                                             new CsidlPair(0x5006, "%UserInternetHistory%"),
                                                                             new CsidlPair(0x5007, "%UserRecent%"),
                                                                             new CsidlPair(0x5008, "%UserStartMenu%"),
                                                                             new CsidlPair(0x5009, "%UserStartMenuPrograms%"),
                                                                             new CsidlPair(0x500a, "%UserStartMenuProgramsCommon%"),
                                                                             new CsidlPair(0x500b, "%UserTemplates%"),
                                                                             new CsidlPair(0x500c, "%UserInternetCache%"),
                                                                             new CsidlPair(0x500d, "%UserCookies%"),
                                                                             new CsidlPair(0x500e, "%UserDesktop%"),
                                                                         };


        /// <summary>
        /// These String values will be replaced by the parser when saving data.
        /// They are explicitly designed for Softgrid data which does not match the CSIDL values for 
        /// Path Substitutions. Because .SFT naming convention does not align with CSIDL.
        /// </summary>
        private static readonly NonCsidlPair[] AppV46x64NonCsidlMappings = new[]
                                                                                        {
                                                                                            new NonCsidlPair(SoftgridKeys.AmbiguousApplicationData, "%ApplicationData%"),
                                                                                        };

        /// <summary>
        /// AppV 4.6 x86 table. It has no 0x0028 row. It swaps the x64 meanings of 0x0023 and
        /// 0x002b: 0x0023 gives %System32% (as 0x0044 does) and 0x002b gives %System%. Both 0x0036
        /// and 0x0040 give %ProgramX86%. For example, 0x0036 resolves to %ProgramW6432% in the x64
        /// and 4.5 tables but to %ProgramX86% here.
        /// </summary>
        private static readonly CsidlPair[] AppV46x86CsidlMappings = new[]
                                                                         {
                                                                             new CsidlPair(0x0000, "%ApplicationData%"),

                                                                             new CsidlPair(0x0010, "%Desktop%"),
                                                                             new CsidlPair(0x0019, "%CommonFiles%"),
                                                                             new CsidlPair(0x0020, "%Programs%"),
                                                                             new CsidlPair(0x0023, "%System32%"),
                                                                             new CsidlPair(0x0024, "%Windows%"),
                                                                             new CsidlPair(0x0025, "%AllUsersEverywhere%"),
                                                                             new CsidlPair(0x0026, "%ProgramFiles%"),
                                                                             new CsidlPair(0x002b, "%System%"),
                                                                             new CsidlPair(0x0036, "%ProgramX86%"),
                                                                             new CsidlPair(0x0040, "%ProgramX86%"),
                                                                             new CsidlPair(0x0041, "%SystemX86%"),
                                                                             new CsidlPair(0x0042, "%TempX86%"),
                                                                             new CsidlPair(0x0043, "%CommonFilesX86%"),
                                                                             new CsidlPair(0x0044, "%System32%"),
                                                                             new CsidlPair(0x0046, "%WindowsVolume%"),
                                                                             new CsidlPair(0x0080, "%LocalApplicationData%"),
                                                                             new CsidlPair(0x0488, "%Temp%"),

                                                                             new CsidlPair(0x5000, "%UserProfile%"),
                                                                             new CsidlPair(0x5001, "%UserPersonal%"),
                                                                             new CsidlPair(0x5002, "%UserFavorites%"),
                                                                             new CsidlPair(0x5003, "%UserAppDataRoaming%"),
                                                                             new CsidlPair(0x5004, "%UserAppDataLocal%"),
                                                                             new CsidlPair(0x5005, "%UserAppDataLocalLow%"),
                                                                             new CsidlPair(0x5006, "%UserInternetHistory%"),
                                                                             new CsidlPair(0x5007, "%UserRecent%"),
                                                                             new CsidlPair(0x5008, "%UserStartMenu%"),
                                                                             new CsidlPair(0x5009, "%UserStartMenuPrograms%"),
                                                                             new CsidlPair(0x500a, "%UserStartMenuProgramsCommon%"),
                                                                             new CsidlPair(0x500b, "%UserTemplates%"),
                                                                             new CsidlPair(0x500c, "%UserInternetCache%"),
                                                                             new CsidlPair(0x500d, "%UserCookies%"),
                                                                             new CsidlPair(0x500e, "%UserDesktop%"),
                                                                         };


        /// <summary>
        /// The non-numeric key maps to %ApplicationData% for x86, the same as for x64 and 4.5.
        /// </summary>
        private static readonly NonCsidlPair[] AppV46x86NonCsidlMappings = new NonCsidlPair[]
                                                                                        {
                                                                                            new NonCsidlPair(SoftgridKeys.AmbiguousApplicationData, "%ApplicationData%"),
                                                                                        };

        /// <summary>
        /// Softgrid 4 table. It matches AppV45CsidlMappings entry for entry, with the same ids, the
        /// same tokens and the same order. It is still a separate array, so an edit to one table
        /// does not reach the other.
        /// </summary>
        private static readonly CsidlPair[] Softgrid4CsidlMappings = new[]
                                                                         {
                                                                             new CsidlPair(0x0000, "%ApplicationData%"),

                                                                             new CsidlPair(0x0010, "%Desktop%"),
                                                                             new CsidlPair(0x0019, "%CommonFiles%"),
                                                                             new CsidlPair(0x0020, "%Programs%"),
                                                                             new CsidlPair(0x0023, "%System64%"),
                                                                             new CsidlPair(0x0024, "%Windows%"),
                                                                             new CsidlPair(0x0025, "%AllUsersEverywhere%"),
                                                                             new CsidlPair(0x0026, "%ProgramFiles%"),
                                                                             new CsidlPair(0x0028, "%ProgramFiles64%"),
                                                                             new CsidlPair(0x002b, "%System%"),
                                                                             new CsidlPair(0x0036, "%ProgramW6432%"),
                                                                             new CsidlPair(0x0040, "%ProgramX86%"),
                                                                             new CsidlPair(0x0041, "%SystemX86%"),
                                                                             new CsidlPair(0x0042, "%TempX86%"),
                                                                             new CsidlPair(0x0043, "%CommonFilesX86%"),
                                                                             new CsidlPair(0x0044, "%System32%"),
                                                                             new CsidlPair(0x0046, "%WindowsVolume%"),
                                                                             new CsidlPair(0x0080, "%LocalApplicationData%"),
                                                                             new CsidlPair(0x0488, "%Temp%"),

                                                                             new CsidlPair(0x5000, "%UserProfile%"),
                                                                             new CsidlPair(0x5001, "%UserPersonal%"),
                                                                             new CsidlPair(0x5002, "%UserFavorites%"),
                                                                             new CsidlPair(0x5003, "%UserAppDataRoaming%"),
                                                                             new CsidlPair(0x5004, "%UserAppDataLocal%"),
                                                                             new CsidlPair(0x5005, "%UserAppDataLocalLow%"),
                                                                             new CsidlPair(0x5006, "%UserInternetHistory%"),
                                                                             new CsidlPair(0x5007, "%UserRecent%"),
                                                                             new CsidlPair(0x5008, "%UserStartMenu%"),
                                                                             new CsidlPair(0x5009, "%UserStartMenuPrograms%"),
                                                                             new CsidlPair(0x500a, "%UserStartMenuProgramsCommon%"),
                                                                             new CsidlPair(0x500b, "%UserTemplates%"),
                                                                             new CsidlPair(0x500c, "%UserInternetCache%"),
                                                                             new CsidlPair(0x500d, "%UserCookies%"),
                                                                             new CsidlPair(0x500e, "%UserDesktop%")
                                                                         };
        /// <summary>
        /// Same single entry as the other percent-style formats: the non-numeric key gives
        /// %ApplicationData%.
        /// </summary>
        private static readonly NonCsidlPair[] Softgrid4NonCsidlMappings = new NonCsidlPair[]
                                                                               {
                                                                                   new NonCsidlPair(SoftgridKeys.AmbiguousApplicationData, "%ApplicationData%"),
                                                                               };
        /// <summary>
        /// Filled outside the members shown here. GetParserItems reads it without a null check, so
        /// it must be assigned before that call.
        /// </summary>
        private List<ParserItem> ParserItems { get; set; }
        #endregion

        /// <summary>
        /// Hands back the parser items through an out parameter as a new array, never as the list
        /// itself.
        /// </summary>
        public void GetParserItems(out ParserItem[] substitutions)
        {
            // The array is sized to the current Count, so CopyTo fills it exactly. CopyTo(array)
            // throws ArgumentException only when the destination is too small. With an empty list
            // the caller receives a zero-length array, not null.
            substitutions = new ParserItem[ParserItems.Count];
            // The array is newly allocated, so a caller that reassigns, reorders or clears its
            // slots leaves ParserItems unchanged.
            ParserItems.CopyTo(substitutions);
        }

        /// <summary>
        /// Forward map. A SortedList keeps keys unique and in order under
        /// Comparer&lt;string&gt;.Default and finds keys by binary search. Add with a key that is
        /// already present throws ArgumentException, while the indexer setter overwrites it.
        /// </summary>
        private IDictionary<String, string> _intermediateValues = new SortedList<string, string>();
        /// <summary>
        /// Reverse counterpart of _intermediateValues. It is also a SortedList, so the same
        /// unique-key rule applies to whatever is used as its key.
        /// </summary>
        private IDictionary<String, string> _reverseValues = new SortedList<string, string>();
        /// <summary>
        /// A List keeps entries in the order they are appended. That is an order the two
        /// SortedLists above cannot hold, because they always enumerate by key.
        /// </summary>
        private List<string> _reverseValuesInPathOrder = new List<string>();

        /// <summary>
        /// A second set with the same three-part shape, a forward SortedList, a reverse SortedList
        /// and an ordered List, kept apart from the first set. Each set has its own key ordering
        /// and its own duplicate-key rule.
        /// </summary>
        private IDictionary<String, string> _intermediateValuesLC = new SortedList<string, string>();
        private IDictionary<String, string> _reverseValuesLC = new SortedList<string, string>();
        private List<string> _reverseValuesLCInPathOrder = new List<string>();

        #region AppV46 Specific declarations
        /// <summary>
        /// MSI path values, grouped by the region as specific to AppV 4.6. They repeat the forward,
        /// reverse and ordered-list shape used above.
        /// </summary>
        private IDictionary<String, string> _msiPathValues = new SortedList<string, string>();
        private IDictionary<String, string> _reverseMsiPathValues = new SortedList<string, string>();
        private List<string> _reverseMsiPathValuesInPathOrder = new List<string>();

        /// <summary>
        /// Companion MSI set with the same shape as the _intermediateValuesLC group. It is held
        /// separately so neither set's keys collide with the other's.
        /// </summary>
        private IDictionary<String, string> _msiPathValuesLC = new SortedList<string, string>();
        private IDictionary<String, string> _reverseMsiPathValuesLC = new SortedList<string, string>();
        private List<string> _reverseMsiPathValuesLCInPathOrder = new List<string>();
        #endregion
        /// <summary>
        /// Static, so one map serves all versions. Version only reads it. The map must already
        /// exist and contain an entry for each requested version before the first call, or the call
        /// fails with a NullReferenceException or KeyNotFoundException.
        /// </summary>
        private static Dictionary<SftFileformatVersion, IntermediateValueManager> _versionInstances;
        /// <summary>
        /// Static flag shared by every version instance. It starts false until code elsewhere sets
        /// it.
        /// </summary>
        private static bool _initialized;

        #region Parser-Value Cache
        /// <summary>
        /// Instance-level caches that start null. Because they are instance fields, each version's
        /// object keeps its own cached mappings, and two versions never see each other's entries.
        /// </summary>
        private IDictionary<String, string> _activeMappingsCache;
        private IDictionary<String, string> _activeMappingsCachePrivate;
        private IDictionary<String, string> _activeMsiMappingsCachePrivate;

        /// <summary>
        /// These four are static, unlike the caches around them. One profiles directory, user
        /// profile directory, virtual drive and SID value is therefore shared by every version
        /// instance, and setting it through one instance changes what all instances see.
        /// </summary>
        private static String _profilesDirectory;
        private static String _userProfileDirectory;
        private static String _virtualDrive;
        private static String _currentSid;

        /// <summary>
        /// Per-instance string arrays that start null. As with the dictionaries above, each version
        /// instance holds its own copies.
        /// </summary>
        private string[] _mapOnlyForSystemVfsCache;
        private string[] _mapOnlyForUserBothCache;
        private string[] _mapOnlyForUserRegistryCache;
        private string[] _mapOnlyForSystemRegistryCache;
        #endregion

        /// <summary>
        /// The private constructor means instances can only be created by code inside this class,
        /// so outside callers must go through Version.
        /// </summary>
        private IntermediateValueManager(SftFileformatVersion version) 
        {
            // All per-version tables are loaded here, during construction, so an instance is fully
            // populated before anyone can obtain it. If loading throws, no instance is produced.
            LoadIntermediateValues(version);
        }

        /// <summary>
        /// Returns the shared instance stored for the given version. It never builds a new one, so
        /// repeated calls with the same version return the same object and reuse its caches.
        /// </summary>
        public static IntermediateValueManager Version(SftFileformatVersion version)
        {
            // The default value of SftFileformatVersion is treated as "not specified" rather than
            // looked up directly.
            if (version == default(SftFileformatVersion))
            {
                // Example: Version(default(SftFileformatVersion)) returns the very same object as
                // Version(SftFileformatVersion.Version46), so an unset version is handled with the
                // 4.6 tables.
                return _versionInstances[SftFileformatVersion.Version46];
            }
            // The dictionary indexer throws KeyNotFoundException when no instance was stored for
            // this version. Nothing is created on demand here.
            return _versionInstances[version];
        }
    }
}
