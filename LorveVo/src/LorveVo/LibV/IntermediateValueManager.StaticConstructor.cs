/*
 * Fills the static lookup tables that pair each percent-delimited placeholder token with how it is
 * to be resolved, one pair of tables for each supported file-format family. Each family gets two
 * arrays: CsidlPair entries, which also carry a Win32Api.CSIDL shell folder id, and NonCsidlPair
 * entries, which carry only the token, a MapContext (VFS_MAP, VRG_MAP or MAP_BOTH) and a MapType
 * (PSR_DataSystem or PSR_DataUser). All of this runs in the static constructor, so the tables are
 * built once, before the class is first used. After the ten arrays are set, an empty per-version
 * instance cache is created and DetectX64 and LoadIntermediateValues run, in that order.
 */
namespace LorveVo.LibV
{
    #region using Directives
    using System.Collections.Generic;
                         // For SftFileformatVersion
    using Structures;
                         // For Win32Api
    using Utility;
    #endregion

    /// <summary>
    /// (FOR INTERNAL USE ONLY - THIS IS A HELPER CLASS FOR THE ACTUAL PACKAGE FILES)
    /// IntermediateValueManager will manage all mappings of intermediate values (csidls and virtual registry 
    /// root keys) to their corresponding actual values
    /// </summary>
    public partial class IntermediateValueManager
    {
        /// <summary>
        /// Builds the mapping tables for every supported file format version, then detects the
        /// target architecture and loads the intermediate values
        /// </summary>
        static IntermediateValueManager()
        {
            // Softgrid3 CSIDL table: 27 tokens, each tied to the Win32Api.CSIDL member of the same
            // name. Unlike the other CSIDL tables, every entry here is PSR_DataSystem, so per-user
            // folders such as %CSIDL_APPDATA% or %CSIDL_PERSONAL% get the same MapType as system
            // folders in this format. Every entry in every CSIDL table in this constructor is
            // MAP_BOTH, so the tables differ only in which tokens they list, their order and the
            // MapType. When editing a row, keep the token text and the CSIDL member in step,
            // because nothing here checks that they match.
            Softgrid3CsidlMappings = new CsidlPair[]
            {
                new CsidlPair("%CSIDL_PROGRAMS%", Win32Api.CSIDL.CSIDL_PROGRAMS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_PERSONAL%", Win32Api.CSIDL.CSIDL_PERSONAL, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_FAVORITES%", Win32Api.CSIDL.CSIDL_FAVORITES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_STARTUP%", Win32Api.CSIDL.CSIDL_STARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_SENDTO%", Win32Api.CSIDL.CSIDL_SENDTO, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_STARTMENU%", Win32Api.CSIDL.CSIDL_STARTMENU, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_DESKTOPDIRECTORY%", Win32Api.CSIDL.CSIDL_DESKTOPDIRECTORY, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_FONTS%", Win32Api.CSIDL.CSIDL_FONTS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_TEMPLATES%", Win32Api.CSIDL.CSIDL_TEMPLATES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_APPDATA%", Win32Api.CSIDL.CSIDL_COMMON_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_WINDOWS%", Win32Api.CSIDL.CSIDL_WINDOWS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_SYSTEM%", Win32Api.CSIDL.CSIDL_SYSTEM, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_PROGRAM_FILES%", Win32Api.CSIDL.CSIDL_PROGRAM_FILES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_MYPICTURES%", Win32Api.CSIDL.CSIDL_MYPICTURES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_APPDATA%", Win32Api.CSIDL.CSIDL_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_LOCAL_APPDATA%", Win32Api.CSIDL.CSIDL_LOCAL_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_PROGRAM_FILES_COMMON%", Win32Api.CSIDL.CSIDL_PROGRAM_FILES_COMMON, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_ALTSTARTUP%", Win32Api.CSIDL.CSIDL_ALTSTARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_ALTSTARTUP%", Win32Api.CSIDL.CSIDL_COMMON_ALTSTARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_FAVORITES%", Win32Api.CSIDL.CSIDL_COMMON_FAVORITES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_TEMPLATES%", Win32Api.CSIDL.CSIDL_COMMON_TEMPLATES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_DOCUMENTS%", Win32Api.CSIDL.CSIDL_COMMON_DOCUMENTS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_ADMINTOOLS%", Win32Api.CSIDL.CSIDL_COMMON_ADMINTOOLS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_STARTMENU%", Win32Api.CSIDL.CSIDL_COMMON_STARTMENU, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_PROGRAMS%", Win32Api.CSIDL.CSIDL_COMMON_PROGRAMS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_STARTUP%", Win32Api.CSIDL.CSIDL_COMMON_STARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_DESKTOPDIRECTORY%", Win32Api.CSIDL.CSIDL_COMMON_DESKTOPDIRECTORY, MapContext.MAP_BOTH, MapType.PSR_DataSystem)
            };

            // Softgrid3 non-CSIDL table: 7 tokens with no CSIDL id, so only the MapContext and
            // MapType stored here describe them. %COMPUTERNAME% and %SFT_SID% are VRG_MAP only,
            // %SFT_PROFILES_DIR% and %SFT_ALLUSERS_DIR% are VFS_MAP only, and the other three are
            // MAP_BOTH. %SFT_SID% is the only PSR_DataUser entry. %USERPROFILE% and
            // %CSIDL_USER_WINDOWS% are PSR_DataSystem here, but the tables for every later format
            // mark both of them PSR_DataUser.
            Softgrid3NonCsidlMappings = new NonCsidlPair[]
            {
                new NonCsidlPair("%CSIDL_USER_WINDOWS%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%USERPROFILE%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%COMPUTERNAME%", MapContext.VRG_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_PROFILES_DIR%", MapContext.VFS_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_MNT%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SID%", MapContext.VRG_MAP, MapType.PSR_DataUser),
                new NonCsidlPair("%SFT_ALLUSERS_DIR%", MapContext.VFS_MAP, MapType.PSR_DataSystem)
            };

            // AppV45 CSIDL table: the same 27 tokens as the Softgrid3 table in a different order,
            // with eleven switched to PSR_DataUser: APPDATA, DESKTOPDIRECTORY, FAVORITES,
            // LOCAL_APPDATA, MYPICTURES, PERSONAL, PROGRAMS, SENDTO, STARTMENU, STARTUP and
            // TEMPLATES. The remaining sixteen stay PSR_DataSystem: the ten COMMON_ folders,
            // FONTS, SYSTEM, WINDOWS, the two PROGRAM_FILES entries and ALTSTARTUP. This table
            // matches the Softgrid4 CSIDL table row for row, so a change meant for both formats
            // has to be made in both places.
            AppV45CsidlMappings = new CsidlPair[]
            {
                new CsidlPair("%CSIDL_ALTSTARTUP%", Win32Api.CSIDL.CSIDL_ALTSTARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_APPDATA%", Win32Api.CSIDL.CSIDL_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_COMMON_ADMINTOOLS%", Win32Api.CSIDL.CSIDL_COMMON_ADMINTOOLS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_ALTSTARTUP%", Win32Api.CSIDL.CSIDL_COMMON_ALTSTARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_APPDATA%", Win32Api.CSIDL.CSIDL_COMMON_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_DESKTOPDIRECTORY%", Win32Api.CSIDL.CSIDL_COMMON_DESKTOPDIRECTORY, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_DOCUMENTS%", Win32Api.CSIDL.CSIDL_COMMON_DOCUMENTS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_FAVORITES%", Win32Api.CSIDL.CSIDL_COMMON_FAVORITES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_PROGRAMS%", Win32Api.CSIDL.CSIDL_COMMON_PROGRAMS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_STARTMENU%", Win32Api.CSIDL.CSIDL_COMMON_STARTMENU, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_STARTUP%", Win32Api.CSIDL.CSIDL_COMMON_STARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_TEMPLATES%", Win32Api.CSIDL.CSIDL_COMMON_TEMPLATES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_DESKTOPDIRECTORY%", Win32Api.CSIDL.CSIDL_DESKTOPDIRECTORY, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_FAVORITES%", Win32Api.CSIDL.CSIDL_FAVORITES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_FONTS%", Win32Api.CSIDL.CSIDL_FONTS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_LOCAL_APPDATA%", Win32Api.CSIDL.CSIDL_LOCAL_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_MYPICTURES%", Win32Api.CSIDL.CSIDL_MYPICTURES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PERSONAL%", Win32Api.CSIDL.CSIDL_PERSONAL, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PROGRAMS%", Win32Api.CSIDL.CSIDL_PROGRAMS, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PROGRAM_FILES%", Win32Api.CSIDL.CSIDL_PROGRAM_FILES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_PROGRAM_FILES_COMMON%", Win32Api.CSIDL.CSIDL_PROGRAM_FILES_COMMON, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_SENDTO%", Win32Api.CSIDL.CSIDL_SENDTO, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_STARTMENU%", Win32Api.CSIDL.CSIDL_STARTMENU, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_STARTUP%", Win32Api.CSIDL.CSIDL_STARTUP, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_SYSTEM%", Win32Api.CSIDL.CSIDL_SYSTEM, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_TEMPLATES%", Win32Api.CSIDL.CSIDL_TEMPLATES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_WINDOWS%", Win32Api.CSIDL.CSIDL_WINDOWS, MapContext.MAP_BOTH, MapType.PSR_DataSystem)
            };

            // AppV45 non-CSIDL table: the same 7 tokens and MapContext values as the Softgrid3
            // table. Here %CSIDL_USER_WINDOWS% and %USERPROFILE% are PSR_DataUser alongside
            // %SFT_SID%, so three of the seven are per-user. The rows are identical to the
            // Softgrid4 non-CSIDL table. %CSIDL_USER_WINDOWS% sits in a non-CSIDL table even
            // though its name starts with CSIDL_, and it has no Win32Api.CSIDL id attached
            // anywhere in this constructor.
            AppV45NonCsidlMappings = new NonCsidlPair[]
            {
                new NonCsidlPair("%CSIDL_USER_WINDOWS%", MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new NonCsidlPair("%COMPUTERNAME%", MapContext.VRG_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_ALLUSERS_DIR%", MapContext.VFS_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_MNT%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_PROFILES_DIR%", MapContext.VFS_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SID%", MapContext.VRG_MAP, MapType.PSR_DataUser),
                new NonCsidlPair("%USERPROFILE%", MapContext.MAP_BOTH, MapType.PSR_DataUser)
            };

            // AppV46 x64 CSIDL table: 24 tokens. These are the AppV45 set minus
            // %CSIDL_ALTSTARTUP%, %CSIDL_COMMON_FAVORITES% and %CSIDL_COMMON_STARTUP%. The
            // remaining rows keep their AppV45 MapType: eleven PSR_DataUser and thirteen
            // PSR_DataSystem. %CSIDL_COMMON_ALTSTARTUP% is still listed even though the plain
            // ALTSTARTUP row is gone. The x86 CSIDL table below repeats these 24 rows exactly, so
            // the 32-bit and 64-bit variants differ only in their non-CSIDL tables.
            AppV46x64CsidlMappings = new CsidlPair[]
            {
                new CsidlPair("%CSIDL_APPDATA%", Win32Api.CSIDL.CSIDL_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_COMMON_ADMINTOOLS%", Win32Api.CSIDL.CSIDL_COMMON_ADMINTOOLS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_ALTSTARTUP%", Win32Api.CSIDL.CSIDL_COMMON_ALTSTARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_APPDATA%", Win32Api.CSIDL.CSIDL_COMMON_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_DESKTOPDIRECTORY%", Win32Api.CSIDL.CSIDL_COMMON_DESKTOPDIRECTORY, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_DOCUMENTS%", Win32Api.CSIDL.CSIDL_COMMON_DOCUMENTS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_PROGRAMS%", Win32Api.CSIDL.CSIDL_COMMON_PROGRAMS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_STARTMENU%", Win32Api.CSIDL.CSIDL_COMMON_STARTMENU, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_TEMPLATES%", Win32Api.CSIDL.CSIDL_COMMON_TEMPLATES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_DESKTOPDIRECTORY%", Win32Api.CSIDL.CSIDL_DESKTOPDIRECTORY, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_FAVORITES%", Win32Api.CSIDL.CSIDL_FAVORITES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_FONTS%", Win32Api.CSIDL.CSIDL_FONTS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_LOCAL_APPDATA%", Win32Api.CSIDL.CSIDL_LOCAL_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_MYPICTURES%", Win32Api.CSIDL.CSIDL_MYPICTURES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PERSONAL%", Win32Api.CSIDL.CSIDL_PERSONAL, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PROGRAMS%", Win32Api.CSIDL.CSIDL_PROGRAMS, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PROGRAM_FILES%", Win32Api.CSIDL.CSIDL_PROGRAM_FILES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_PROGRAM_FILES_COMMON%", Win32Api.CSIDL.CSIDL_PROGRAM_FILES_COMMON, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_SENDTO%", Win32Api.CSIDL.CSIDL_SENDTO, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_STARTMENU%", Win32Api.CSIDL.CSIDL_STARTMENU, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_STARTUP%", Win32Api.CSIDL.CSIDL_STARTUP, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_SYSTEM%", Win32Api.CSIDL.CSIDL_SYSTEM, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_TEMPLATES%", Win32Api.CSIDL.CSIDL_TEMPLATES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_WINDOWS%", Win32Api.CSIDL.CSIDL_WINDOWS, MapContext.MAP_BOTH, MapType.PSR_DataSystem)
            };

            // AppV46 x64 non-CSIDL table: 19 tokens. These are the seven AppV45 tokens with
            // unchanged settings plus twelve more, all PSR_DataSystem. The six %SFT_SYSTEM32_...%
            // tokens and the two %SFT_PROGRAM_FILES..._X64% tokens are MAP_BOTH.
            // %SFT_VREG_PROGRAM_FILES_X64%, %SFT_VREG_COMMON_PROGRAM_FILES_X64%, %ProgramFiles%
            // and %commonprogramfiles% are VRG_MAP only. Those last two are the only tokens in the
            // constructor not written in upper case, and they are the only rows missing from the
            // x86 table below.
            AppV46x64NonCsidlMappings = new NonCsidlPair[]
            {
                new NonCsidlPair("%CSIDL_USER_WINDOWS%", MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new NonCsidlPair("%COMPUTERNAME%", MapContext.VRG_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%ProgramFiles%", MapContext.VRG_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_ALLUSERS_DIR%", MapContext.VFS_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_MNT%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_PROFILES_DIR%", MapContext.VFS_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_PROGRAM_FILES_COMMON_X64%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_PROGRAM_FILES_X64%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SID%", MapContext.VRG_MAP, MapType.PSR_DataUser),
                new NonCsidlPair("%SFT_SYSTEM32_CATROOT%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SYSTEM32_CATROOT2%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SYSTEM32_DRIVERS_ETC%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SYSTEM32_LOGFILES%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SYSTEM32_SPOOL%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SYSTEM32_X64%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_VREG_COMMON_PROGRAM_FILES_X64%", MapContext.VRG_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_VREG_PROGRAM_FILES_X64%", MapContext.VRG_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%USERPROFILE%", MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new NonCsidlPair("%commonprogramfiles%", MapContext.VRG_MAP, MapType.PSR_DataSystem)
            };

            // AppV46 x86 CSIDL table: row for row the same 24 entries as the x64 CSIDL table. It
            // has the same omissions of %CSIDL_ALTSTARTUP%, %CSIDL_COMMON_FAVORITES% and
            // %CSIDL_COMMON_STARTUP% and the same PSR_DataUser assignments. It is built as a
            // separate array with its own CsidlPair objects rather than sharing the x64 one, so an
            // edit to one architecture's table does not carry over to the other.
            AppV46x86CsidlMappings = new CsidlPair[]
            {
                new CsidlPair("%CSIDL_APPDATA%", Win32Api.CSIDL.CSIDL_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_COMMON_ADMINTOOLS%", Win32Api.CSIDL.CSIDL_COMMON_ADMINTOOLS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_ALTSTARTUP%", Win32Api.CSIDL.CSIDL_COMMON_ALTSTARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_APPDATA%", Win32Api.CSIDL.CSIDL_COMMON_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_DESKTOPDIRECTORY%", Win32Api.CSIDL.CSIDL_COMMON_DESKTOPDIRECTORY, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_DOCUMENTS%", Win32Api.CSIDL.CSIDL_COMMON_DOCUMENTS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_PROGRAMS%", Win32Api.CSIDL.CSIDL_COMMON_PROGRAMS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_STARTMENU%", Win32Api.CSIDL.CSIDL_COMMON_STARTMENU, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_TEMPLATES%", Win32Api.CSIDL.CSIDL_COMMON_TEMPLATES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_DESKTOPDIRECTORY%", Win32Api.CSIDL.CSIDL_DESKTOPDIRECTORY, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_FAVORITES%", Win32Api.CSIDL.CSIDL_FAVORITES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_FONTS%", Win32Api.CSIDL.CSIDL_FONTS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_LOCAL_APPDATA%", Win32Api.CSIDL.CSIDL_LOCAL_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_MYPICTURES%", Win32Api.CSIDL.CSIDL_MYPICTURES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PERSONAL%", Win32Api.CSIDL.CSIDL_PERSONAL, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PROGRAMS%", Win32Api.CSIDL.CSIDL_PROGRAMS, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PROGRAM_FILES%", Win32Api.CSIDL.CSIDL_PROGRAM_FILES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_PROGRAM_FILES_COMMON%", Win32Api.CSIDL.CSIDL_PROGRAM_FILES_COMMON, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_SENDTO%", Win32Api.CSIDL.CSIDL_SENDTO, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_STARTMENU%", Win32Api.CSIDL.CSIDL_STARTMENU, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_STARTUP%", Win32Api.CSIDL.CSIDL_STARTUP, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_SYSTEM%", Win32Api.CSIDL.CSIDL_SYSTEM, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_TEMPLATES%", Win32Api.CSIDL.CSIDL_TEMPLATES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_WINDOWS%", Win32Api.CSIDL.CSIDL_WINDOWS, MapContext.MAP_BOTH, MapType.PSR_DataSystem)
            };

            // AppV46 x86 non-CSIDL table: 17 tokens, which is the x64 list without %ProgramFiles%
            // and %commonprogramfiles%. It still carries the %SFT_..._X64% tokens, including
            // %SFT_SYSTEM32_X64% and the two VRG_MAP %SFT_VREG_..._X64% entries. They have the
            // same MapContext and MapType as on x64, so those tokens have an entry in this table
            // too.
            AppV46x86NonCsidlMappings = new NonCsidlPair[]
            {
                new NonCsidlPair("%CSIDL_USER_WINDOWS%", MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new NonCsidlPair("%COMPUTERNAME%", MapContext.VRG_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_ALLUSERS_DIR%", MapContext.VFS_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_MNT%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_PROFILES_DIR%", MapContext.VFS_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_PROGRAM_FILES_COMMON_X64%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_PROGRAM_FILES_X64%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SID%", MapContext.VRG_MAP, MapType.PSR_DataUser),
                new NonCsidlPair("%SFT_SYSTEM32_CATROOT%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SYSTEM32_CATROOT2%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SYSTEM32_DRIVERS_ETC%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SYSTEM32_LOGFILES%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SYSTEM32_SPOOL%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SYSTEM32_X64%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_VREG_COMMON_PROGRAM_FILES_X64%", MapContext.VRG_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_VREG_PROGRAM_FILES_X64%", MapContext.VRG_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%USERPROFILE%", MapContext.MAP_BOTH, MapType.PSR_DataUser)
            };

            // Softgrid4 CSIDL table: identical row for row to the AppV45 CSIDL table, with 27
            // tokens and the same eleven PSR_DataUser folders. It keeps %CSIDL_ALTSTARTUP%,
            // %CSIDL_COMMON_FAVORITES% and %CSIDL_COMMON_STARTUP%, which both AppV46 tables lack.
            // Compared with Softgrid3, it lists the same tokens in a different order and splits
            // them into per-user and system types instead of marking every one PSR_DataSystem.
            Softgrid4CsidlMappings = new CsidlPair[]
            {
                new CsidlPair("%CSIDL_ALTSTARTUP%", Win32Api.CSIDL.CSIDL_ALTSTARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_APPDATA%", Win32Api.CSIDL.CSIDL_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_COMMON_ADMINTOOLS%", Win32Api.CSIDL.CSIDL_COMMON_ADMINTOOLS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_ALTSTARTUP%", Win32Api.CSIDL.CSIDL_COMMON_ALTSTARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_APPDATA%", Win32Api.CSIDL.CSIDL_COMMON_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_DESKTOPDIRECTORY%", Win32Api.CSIDL.CSIDL_COMMON_DESKTOPDIRECTORY, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_DOCUMENTS%", Win32Api.CSIDL.CSIDL_COMMON_DOCUMENTS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_FAVORITES%", Win32Api.CSIDL.CSIDL_COMMON_FAVORITES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_PROGRAMS%", Win32Api.CSIDL.CSIDL_COMMON_PROGRAMS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_STARTMENU%", Win32Api.CSIDL.CSIDL_COMMON_STARTMENU, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_STARTUP%", Win32Api.CSIDL.CSIDL_COMMON_STARTUP, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_COMMON_TEMPLATES%", Win32Api.CSIDL.CSIDL_COMMON_TEMPLATES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_DESKTOPDIRECTORY%", Win32Api.CSIDL.CSIDL_DESKTOPDIRECTORY, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_FAVORITES%", Win32Api.CSIDL.CSIDL_FAVORITES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_FONTS%", Win32Api.CSIDL.CSIDL_FONTS, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_LOCAL_APPDATA%", Win32Api.CSIDL.CSIDL_LOCAL_APPDATA, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_MYPICTURES%", Win32Api.CSIDL.CSIDL_MYPICTURES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PERSONAL%", Win32Api.CSIDL.CSIDL_PERSONAL, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PROGRAMS%", Win32Api.CSIDL.CSIDL_PROGRAMS, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_PROGRAM_FILES%", Win32Api.CSIDL.CSIDL_PROGRAM_FILES, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_PROGRAM_FILES_COMMON%", Win32Api.CSIDL.CSIDL_PROGRAM_FILES_COMMON, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_SENDTO%", Win32Api.CSIDL.CSIDL_SENDTO, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_STARTMENU%", Win32Api.CSIDL.CSIDL_STARTMENU, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_STARTUP%", Win32Api.CSIDL.CSIDL_STARTUP, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_SYSTEM%", Win32Api.CSIDL.CSIDL_SYSTEM, MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new CsidlPair("%CSIDL_TEMPLATES%", Win32Api.CSIDL.CSIDL_TEMPLATES, MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new CsidlPair("%CSIDL_WINDOWS%", Win32Api.CSIDL.CSIDL_WINDOWS, MapContext.MAP_BOTH, MapType.PSR_DataSystem)
            };

            // Softgrid4 non-CSIDL table: the same 7 rows as the AppV45 non-CSIDL table, with
            // %CSIDL_USER_WINDOWS%, %SFT_SID% and %USERPROFILE% as PSR_DataUser. It is the last
            // mapping array assigned, so all ten static tables are set before the cache and the
            // two calls that follow.
            Softgrid4NonCsidlMappings = new NonCsidlPair[]
            {
                new NonCsidlPair("%CSIDL_USER_WINDOWS%", MapContext.MAP_BOTH, MapType.PSR_DataUser),
                new NonCsidlPair("%COMPUTERNAME%", MapContext.VRG_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_ALLUSERS_DIR%", MapContext.VFS_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_MNT%", MapContext.MAP_BOTH, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_PROFILES_DIR%", MapContext.VFS_MAP, MapType.PSR_DataSystem),
                new NonCsidlPair("%SFT_SID%", MapContext.VRG_MAP, MapType.PSR_DataUser),
                new NonCsidlPair("%USERPROFILE%", MapContext.MAP_BOTH, MapType.PSR_DataUser)
            };

            // Creates the per-version instance cache, keyed by SftFileformatVersion, with nothing
            // added to it in this constructor. The 5 is only the dictionary's starting capacity,
            // not a limit: adding a sixth key makes it grow rather than fail. Because it is
            // assigned before DetectX64 and LoadIntermediateValues run, the field is already
            // non-null when they execute.
            _versionInstances = new Dictionary<SftFileformatVersion, IntermediateValueManager>(5);

            // Check the machine architecture, then load the mappings
            DetectX64();
            // Runs after DetectX64, and after every table and the cache are assigned, so it sees
            // all ten arrays and whatever DetectX64 set. Because this is the static constructor,
            // the runtime performs the whole sequence once, before the first use of
            // IntermediateValueManager. If any step throws, callers get a
            // TypeInitializationException, and the type stays unusable for the rest of the
            // application domain with no retry.
            LoadIntermediateValues();
        }
    }


} // End namespace LorveVo.LibV
