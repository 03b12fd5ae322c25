/*
 * Declares the numeric codes the wrapper uses for Windows Installer table columns, summary
 * information and transform options, plus codes from Wise tooling. Many enums give several names
 * to one value, so any alias converts to the same number and Enum.Parse accepts each spelling.
 * Since aliases share a value, ToString may return any of its names, so compare values, not names.
 */
namespace VALVINEX.Common.MsiDllWrapper
{
    public enum RegistryRoots
    {
        /// <summary>
        /// Only this member is negative; the next four take 0 to 3 by implicit counting, so their
        /// order fixes the stored value, e.g. LocalMachine is 2.
        /// </summary>
        msidbRegistryRootNone = -1,
        msidbRegistryRootClassesRoot,
        msidbRegistryRootCurrentUser,
        msidbRegistryRootLocalMachine,
        msidbRegistryRootUsers,
        // Names the BusinessLayer tables use for the same roots.
        Unknown = msidbRegistryRootNone,
        /// <summary>
        /// Each alias line reuses the value of the root it names, so HKCR, ClassesRoot and
        /// InstallerClassesRootHklm all equal 0.
        /// </summary>
        HKCR = msidbRegistryRootClassesRoot, HKEY_CLASSES_ROOT = HKCR, ClassesRoot = HKCR, MsidbRegistryRootClassesRoot = HKCR, InstallerClassesRootHklm = HKCR,
        HKCU = msidbRegistryRootCurrentUser, HKEY_CURRENT_USER = HKCU, HKeyCurrentUser = HKCU, CurrentUser = HKCU, HklmHkcu = HKCU,
        HKLM = msidbRegistryRootLocalMachine, HKEY_LOCAL_MACHINE = HKLM, LocalMachine = HKLM, MsidbRegistryRootLocalMachine = HKLM,
        RegistryLocalMachine = HKLM, Hklm = HKLM, HKeyMachine = HKLM, PerMachine = HKLM, HkrmHkmu = HKLM,
        HKEY_USERS = msidbRegistryRootUsers, Users = HKEY_USERS
    }

    public enum SystemFolders
    {
        /// <summary>
        /// Values are implicit, from 0 for AdminToolsFolder to 27 for WindowsVolume, so inserting
        /// or reordering members changes every later number.
        /// </summary>
        AdminToolsFolder,
        AppDataFolder,
        CommonAppDataFolder,
        CommonFiles64Folder,
        CommonFilesFolder,
        DesktopFolder,
        FavoritesFolder,
        FontsFolder,
        LocalAppDataFolder,
        MyPicturesFolder,
        NetHoodFolder,
        PersonalFolder,
        PrintHoodFolder,
        ProgramFiles64Folder,
        ProgramFilesFolder,
        ProgramMenuFolder,
        RecentFolder,
        SendToFolder,
        StartMenuFolder,
        StartupFolder,
        System16Folder,
        System64Folder,
        SystemFolder,
        TempFolder,
        TemplateFolder,
        UserProfileFolder,
        WindowsFolder,
        WindowsVolume,
    }

    public enum MoveFileOptions
    {
        // From msidefs.h
        msidbMoveFileOptionsDefault = 0x00000000,
        msidbMoveFileOptionsMove = 0x00000001

    }

    public enum ODBCDataSourceRegistration
    {
        // From msidefs.h
        msidbODBCDataSourceRegistrationPerMachine = 0x00000000,
        msidbODBCDataSourceRegistrationPerUser = 0x00000001,
        Machine = msidbODBCDataSourceRegistrationPerMachine,
        /// <summary>
        /// User, user and perUser all equal 1; the lower-case alias lets a case-sensitive
        /// Enum.Parse match that spelling.
        /// </summary>
        User = msidbODBCDataSourceRegistrationPerUser, user = User, perUser = User
    }

    public enum RemoveFileInstallMode
    {
        // From msidefs.h
        msidbRemoveFileInstallModeOnInstall = 0x00000001,
        msidbRemoveFileInstallModeOnRemove = 0x00000002,
        /// <summary>
        /// OnBoth is 3, the two bits above combined, though the enum has no Flags attribute.
        /// </summary>
        msidbRemoveFileInstallModeOnBoth = 0x00000003,
        // Remove the file or the folder when the product is uninstalled.
        PRF_RMV_FILE_UNINSTALL = msidbRemoveFileInstallModeOnRemove,
        /// <summary>
        /// Both PRF aliases equal 2, so a file rule and a folder rule cannot be told apart by this
        /// value alone.
        /// </summary>
        PRF_RMV_DIRECTORY_UNINSTALL = msidbRemoveFileInstallModeOnRemove
    }

    public enum ShortCutShowCmd
    {
        SW_SHOWNORMAL = 1,
        SW_SHOWMAXIMIZED = 3,
        SW_SHOWMINNOACTIVE = 7,
        msiShowCmdNormal = SW_SHOWNORMAL, MsiShowNormal = SW_SHOWNORMAL,
        msiShowCmdMaximized = SW_SHOWMAXIMIZED, msiShowCmdMinimized = SW_SHOWMINNOACTIVE
    }
    
    public enum PropertyDataTypes : uint
    {
        // From wSqlQuery.h
        VT_I2 = 2,
        VT_I4 = 3,
        VT_LPSTR = 30,
        VT_FILETIME = 64,
        VT_CF = 0x0047,
    }

    // These are the values from in the PropertyId enum in the compress.h from Wise Package Studio 9 SP2 Advanced Installer Toolset.
    // They also seem to be PIDMsi values
    public enum StandardSummaryProperty : uint
    {
        /// <summary>
        /// Each identifier is set explicitly, 0 to 19, so reordering the members does not change
        /// their values.
        /// </summary>
        PID_DICTIONARY = 0,
        PID_CODEPAGE = 1,
        PID_TITLE = 2,
        PID_SUBJECT = 3,
        PID_AUTHOR = 4,
        PID_KEYWORDS = 5,
        PID_COMMENTS = 6,
        PID_TEMPLATE = 7,
        PID_LASTAUTHOR = 8,
        PID_REVNUMBER = 9,
        PID_EDITTIME = 10,
        PID_LASTPRINTED = 11,
        PID_CREATE_DTM = 12,
        PID_LASTSAVE_DTM = 13,
        PID_PAGECOUNT = 14,
        PID_WORDCOUNT = 15,
        PID_CHARCOUNT = 16,
        PID_THUMBNAIL = 17,
        PID_APPNAME = 18,
        PID_SECURITY = 19
    }

    // From msi.h
    [System.Flags]
    public enum MsiTransformError
    {
        None = 0x00000000,
        AddExistingRow = 0x00000001,
        DeleteNonExistingRow = 0x00000002,
        AddExistingTable = 0x00000004,
        DeleteNonExistingTable = 0x00000008,
        UpdateNonExistingRow = 0x00000010,
        ChangeCodePage = 0x00000020,
        ViewTransform = 0x00000100,
        /// <summary>
        /// DefaultTransformApply is 0x2F (0x20 | 0x1 | 0x2 | 0x4 | 0x8); it leaves out
        /// UpdateNonExistingRow and ViewTransform.
        /// </summary>
        DefaultTransformApply = ChangeCodePage | AddExistingRow | DeleteNonExistingRow | AddExistingTable | DeleteNonExistingTable
    }

    // From msi.h
    [System.Flags]
    public enum MsiTransformValidate
    {
        None = 0x00000000,
        /// <summary>
        /// Each member is a single bit, so options combine with |, e.g. Language | Product gives
        /// 0x3.
        /// </summary>
        MsitransformValidateLanguage = 0x00000001,
        MsitransformValidateProduct = 0x00000002,
        MsitransformValidatePlatform = 0x00000004,
        MsitransformValidateMajorversion = 0x00000008,
        MsitransformValidateMinorversion = 0x00000010,
        MsitransformValidateUpdateversion = 0x00000020,
        MsitransformValidateNewlessbaseversion = 0x00000040,
        MsitransformValidateNewlessequalbaseversion = 0x00000080,
        MsitransformValidateNewequalbaseversion = 0x00000100,
        MsitransformValidateNewgreaterequalbaseversion = 0x00000200,
        MsitransformValidateNewgreaterbaseversion = 0x00000400,
        MsitransformValidateUpgradecode = 0x00000800
    }

    public enum SummuryInfoSecurity
    {
        /// <summary>
        /// Values step by two and are not flags; 0, 2 and 4 are the only named states.
        /// </summary>
        NoRestriction = 0,
        ReadOnlyRecommended = 2,
        ReadOnlyEnforced = 4
    }

    public enum MsiAssemblyAttributes
    {
        msidbNETFramework = 0x00000000,
        msidbWin32Assembly = 0x00000001
    }

    // From Wise.h
    [System.Flags]
    public enum WiseReleaseAttributes
    {
        DoNotBuild = 0x00000000,
        Build = 0x00000001,
        /// <summary>
        /// PlatformX64 sits at bit 21, so a 64-bit build is Build | PlatformX64 = 0x00200001.
        /// </summary>
        PlatformX64 = 0x00200000
    }

    [System.Flags]
    public enum WiseMediaAttributes
    {
        Undefined = 0x00000000,
        ToMsi = 0x00000001,
        Uncompressed = 0x00000002,
        /// <summary>
        /// ExternalCab is ToMsi | Uncompressed and CabPerComponent is OneCab | CabPerFeature, so
        /// HasFlag on those parts also matches them; use == to tell these members apart.
        /// </summary>
        ExternalCab = 0x00000003,
        OneCab = 0x00000010,
        CabPerFeature = 0x00000020,
        CabPerComponent = 0x00000030
    }
}
