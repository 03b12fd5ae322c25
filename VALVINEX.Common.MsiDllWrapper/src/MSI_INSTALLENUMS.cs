/*
 * Defines numeric values for Windows Installer table columns: INI file actions, custom action
 * types and option groups, and component, feature and file attributes. Several enums give one
 * value extra alias names. Casting a number back to such an enum can therefore report any of those
 * names. The attribute values are combined with bitwise OR, but some of them are numbered fields
 * rather than single bits.
 */
namespace VALVINEX.Common.MsiDllWrapper
{
    public enum IniFileActions
    {
        msidbIniFileActionAddLine = 0,
        msidbIniFileActionCreateLine = 1,
        msidbIniFileActionRemoveLine = 2,
        msidbIniFileActionAddTag = 3,
        msidbIniFileActionRemoveTag = 4,
        /// <summary>
        /// The aliases share the values above, so AddLine equals msidbIniFileActionAddLine.
        /// </summary>
        AddLine = msidbIniFileActionAddLine, CreateLine = msidbIniFileActionCreateLine, RemoveLine = msidbIniFileActionRemoveLine,
        AddTag = msidbIniFileActionAddTag, RemoveTag = msidbIniFileActionRemoveTag
    }

    /// <summary>
    /// FirstSequence (0x100) ORed with OncePerProcess (0x200) gives ClientRepeat (0x300). These
    /// values therefore form a two-bit field, not independent flags.
    /// </summary>
    public enum CustomActionExecutionSchedulingOptions
    {
        msidbCustomActionTypeNone = 0x0,
        msidbCustomActionTypeFirstSequence = 0x100,
        msidbCustomActionTypeOncePerProcess = 0x200,
        msidbCustomActionTypeClientRepeat = 0x300
    }

    public enum CustomActionHiddenTargetOption
    {
        msidbCustomActionTypeNone = 0x0,
        msidbCustomActionTypeHideTarget = 0x2000
    }

    public enum CustomActionInScriptExecutionOptions
    {
        msidbCustomActionTypeNone = 0x0,
        msidbCustomActionTypeInScript = 0x400,
        msidbCustomActionTypeTSAware = 0x4000
    }

    /// <summary>
    /// These option values match the same-named members of CustomActionType, so after a cast to int
    /// they can be ORed into a custom action type.
    /// </summary>
    public enum CustomActionReturnProcessingOptions
    {
        msidbCustomActionTypeNone = 0x0,
        msidbCustomActionTypeContinue = 0x40,
        msidbCustomActionTypeAsync = 0x80
    }

    /// <summary>
    /// Holds three of the values in IniFileActions with the same numbers; the remove actions have
    /// no member here.
    /// </summary>
    public enum IniFileAction
    {
        msidbIniFileActionAddLine = 0x0,
        msidbIniFileActionCreateLine = 0x1,
        msidbIniFileActionAddTag = 0x3
    }

    [System.Flags]
    public enum ComponentAttributes
    {
        /// <summary>
        /// Local-only is 0, so a bit mask cannot test it. IsAttributeSet treats it as set when
        /// neither source-only (0x1) nor optional (0x2) is set.
        /// </summary>
        msidbComponentAttributesLocalOnly = 0x0,
        msidbComponentAttributesSourceOnly = 0x1,
        msidbComponentAttributesOptional = 0x2,
        msidbComponentAttributesRegistryKeyPath = 0x4,
        msidbComponentAttributesSharedDllRefCount = 0x8,
        msidbComponentAttributesPermanent = 0x10,
        /// <summary>
        /// This value is 0x4 | 0x10 = 0x14, so it includes the Permanent bit. A test for it needs
        /// both bits.
        /// </summary>
        msidbComponentAttributesRegistryKeyModified = msidbComponentAttributesRegistryKeyPath | 0x10,
        msidbComponentAttributesODBCDataSource = 0x20,
        msidbComponentAttributesTransitive = 0x40,
        msidbComponentAttributesNeverOverwrite = 0x80,
        msidbComponentAttributes64bit = 0x100,
        msidbComponentAttributesDisableRegistryReflection = 0x200,
        // Names the BusinessLayer tables use for the same bits.
        LocalOnly = msidbComponentAttributesLocalOnly,
        RegistryKeyPath = msidbComponentAttributesRegistryKeyPath, Registry_KeyPath = RegistryKeyPath, REGISTRY_KEY_PATH = RegistryKeyPath,
        SharedDllRefCount = msidbComponentAttributesSharedDllRefCount,
        Permanent = msidbComponentAttributesPermanent, ComponentPermanent = Permanent,
        OdbcDataSource = msidbComponentAttributesODBCDataSource, ODBCDataSource = OdbcDataSource,
        NeverOverwrite = msidbComponentAttributesNeverOverwrite, Never_Overwrite_File = NeverOverwrite,
        /// <summary>
        /// Five names share 0x100, and ToString on that value may print any of them.
        /// </summary>
        X64 = msidbComponentAttributes64bit, Is64Bit = X64, SixtyFourBit = X64, Is64BitComponent = X64, KEY_PATH_REGISTRY_X64 = X64,
        DisableRegistryReflection = msidbComponentAttributesDisableRegistryReflection,
    }

    /// <summary>
    /// Without the Flags attribute, ToString prints an undefined combination as a number:
    /// FollowParent | FavorAdvertise prints as "6". Bitwise OR still works.
    /// </summary>
    public enum FeatureAttributes
    {
        msidbFeatureAttributesFavorLocal = 0x0,
        msidbFeatureAttributesFavorSource = 0x1,
        msidbFeatureAttributesFollowParent = 0x2,
        msidbFeatureAttributesFavorAdvertise = 0x4,
        msidbFeatureAttributesDisallowAdvertise = 0x8,
        msidbFeatureAttributesUIDisallowAbsent = 0x10,
        msidbFeatureAttributesNoUnsupportedAdvertise = 0x20
    }

    [System.Flags]
    public enum FileAttributes
    {
        /// <summary>
        /// Default is 0 and means no attribute bit is set.
        /// </summary>
        msidbFileAttributesDefault = 0x0,
        msidbFileAttributesReadOnly = 0x1,
        msidbFileAttributesHidden = 0x2,
        msidbFileAttributesSystem = 0x4,
        msidbFileAttributesVital = 0x200,
        msidbFileAttributesChecksum = 0x400,
        msidbFileAttributesPatchAdded = 0x1000,
        msidbFileAttributesNoncompressed = 0x2000,
        msidbFileAttributesCompressed = 0x4000,
        ReadOnly = msidbFileAttributesReadOnly, Hidden = msidbFileAttributesHidden, System = msidbFileAttributesSystem,
        Vital = msidbFileAttributesVital, NonCompressed = msidbFileAttributesNoncompressed, Compressed = msidbFileAttributesCompressed,
    }

    [System.Flags]
    public enum CustomActionType
    {
        /// <summary>
        /// The values up to 0x7 are a number in the low three bits, not separate flags. Dll (1)
        /// ORed with Exe (2) gives 3, which is TextData.
        /// </summary>
        msidbCustomActionTypeBinaryData = 0x0,
        msidbCustomActionTypeDll = 0x1,
        msidbCustomActionTypeExe = 0x2,
        msidbCustomActionTypeTextData = 0x3,
        msidbCustomActionTypeJScript = 0x5,
        msidbCustomActionTypeVBScript = 0x6,
        msidbCustomActionTypeInstall = 0x7,
        /// <summary>
        /// 0x10 and 0x20 form a two-bit field, and Property (0x30) is both bits together.
        /// </summary>
        msidbCustomActionTypeSourceFile = 0x10,
        msidbCustomActionTypeDirectory = 0x20,
        msidbCustomActionTypeProperty = 0x30,
        msidbCustomActionTypeContinue = 0x40,
        msidbCustomActionTypeAsync = 0x80,
        msidbCustomActionTypeFirstSequence = 0x0100,
        msidbCustomActionTypeOncePerProcess = 0x0200,
        msidbCustomActionTypeClientRepeat = 0x0300,
        msidbCustomActionTypeInScript = 0x0400,
        /// <summary>
        /// Rollback is InScript (0x400) ORed with FirstSequence (0x100), and Commit is InScript
        /// ORed with OncePerProcess (0x200). Which one applies therefore depends on both bit
        /// groups.
        /// </summary>
        msidbCustomActionTypeRollback = 0x0500,
        msidbCustomActionTypeCommit = 0x0600,
        msidbCustomActionTypeNoImpersonate = 0x0800,
        msidbCustomActionType64BitScript = 0x1000,
        msidbCustomActionTypeHideTarget = 0x2000,
        msidbCustomActionTypeTSAware = 0x4000,
    }
}
