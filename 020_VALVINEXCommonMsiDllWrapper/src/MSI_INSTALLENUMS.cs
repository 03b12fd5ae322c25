namespace VALVINEX.Common.MsiDllWrapper
{
    #region Transform stuff
    
    // Reference: http://msdn.microsoft.com/en-us/library/windows/desktop/aa369350(v=vs.85).aspx
    /// <summary>
    /// Identifies the installer version required by a transform.
    /// </summary>
    public enum MsiTransformValidate
    {
        /// <summary>
        /// Validates the product.
        /// </summary>
        MSITRANSFORM_VALIDATE_PRODUCT = 0x00000001,

        /// <summary>
        /// Validates the language.
        /// </summary>
        MSITRANSFORM_VALIDATE_LANGUAGE =
            MSITRANSFORM_VALIDATE_PRODUCT << 1,

        /// <summary>
        /// Validates the platform.
        /// </summary>
        MSITRANSFORM_VALIDATE_PLATFORM =
            MSITRANSFORM_VALIDATE_LANGUAGE << 1,

        /// <summary>
        /// Validation major version.
        /// </summary>
        MSITRANSFORM_VALIDATE_MAJORVERSION =
            MSITRANSFORM_VALIDATE_PLATFORM << 1,

        /// <summary>
        /// Validation minor version.
        /// </summary>
        MSITRANSFORM_VALIDATE_MINORVERSION =
            MSITRANSFORM_VALIDATE_MAJORVERSION << 1,

        /// <summary>
        /// Validates the update version.
        /// </summary>
        MSITRANSFORM_VALIDATE_UPDATE =
            MSITRANSFORM_VALIDATE_MINORVERSION << 1,

        /// <summary>
        /// Validate whether any action string is less than this Windows Installer version.
        /// </summary>
        MSITRANSFORM_VALIDATE_NEWLESSBASEVERSION =
            MSITRANSFORM_VALIDATE_UPDATE << 1,

        /// <summary>
        /// Validate whether any action string is less than this Windows Installer version.
        /// </summary>
        MSITRANSFORM_VALIDATE_NEWLESSVERSION =
            MSITRANSFORM_VALIDATE_NEWLESSBASEVERSION << 1,

        /// <summary>
        /// Validate whether any action string is equal to ore less than this Windows Installer version.
        /// </summary>
        MSITRANSFORM_VALIDATE_NEWEQUALBASEVERSION =
            MSITRANSFORM_VALIDATE_NEWLESSVERSION << 1,

        /// <summary>
        /// Validate whether any action string is equal to this Windows Installer version.
        /// </summary>
        MSITRANSFORM_VALIDATE_NEWEQUALVERSION =
            MSITRANSFORM_VALIDATE_NEWEQUALBASEVERSION << 1,

        /// <summary>
        /// Validate whether any action string is greater than this Windows Installer version.
        /// </summary>
        MSITRANSFORM_VALIDATE_NEWGREATEREQUALBASEVERSION =
            MSITRANSFORM_VALIDATE_NEWEQUALVERSION << 1,

        /// <summary>
        /// Validate whether any action string is greater than this Windows Installer version.
        /// </summary>
        MSITRANSFORM_VALIDATE_NEWGREATEREQUALVERSION =
            MSITRANSFORM_VALIDATE_NEWGREATEREQUALBASEVERSION << 1
    }

    /// <summary>
    /// Specifies which error conditions are suppressed when the transform is applied.
    /// </summary>
    public enum MsiTransformError
    {
        /// <summary>
        /// These flags can be combined in iErrorConditions; each one makes the named conflict be
        /// ignored instead of failing the apply.
        /// </summary>
        MSITRANSFORM_ERROR_ADDEXISTINGROW = 0x00000001,
        MSITRANSFORM_ERROR_DELMISSINGROW = 0x00000002,
        MSITRANSFORM_ERROR_ADDEXISTINGTABLE = 0x00000004,
        MSITRANSFORM_ERROR_DELMISSINGTABLE = 0x00000008,
        MSITRANSFORM_ERROR_UPDATEMISSINGROW = 0x00000010,
        MSITRANSFORM_ERROR_CHANGECODEPAGE = 0x00000020,
        /// <summary>
        /// This flag does not suppress an error; it asks for the transform to be recorded in a view
        /// table.
        /// </summary>
        MSITRANSFORM_ERROR_VIEWTRANSFORM = 0x00000100
    }
    #endregion Transform stuff

    public enum IniFileActions
    {
        msidbIniFileActionAddLine = 0,
        msidbIniFileActionCreateLine = 1,
        msidbIniFileActionRemoveLine = 2,
        msidbIniFileActionAddTag = 3,
        msidbIniFileActionRemoveTag = 4
    }

    public enum CustomActionExecutionSchedulingOptions
    {
        /// <summary>
        /// The scheduling options share bits 0x100 to 0x300, so ClientRepeat includes both bits and
        /// they must be compared as a field, not as separate flags.
        /// </summary>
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

    public enum CustomActionReturnProcessingOptions
    {
        msidbCustomActionTypeNone = 0x0,
        msidbCustomActionTypeContinue = 0x40,
        msidbCustomActionTypeAsync = 0x80
    }

    /// <summary>
    /// This is a subset of IniFileActions with the same values, so converting between the two keeps
    /// the meaning.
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
        /// Zero cannot be tested with a mask; use IsAttributeSet, which handles this value on its
        /// own.
        /// </summary>
        msidbComponentAttributesLocalOnly = 0x0,
        msidbComponentAttributesSourceOnly = 0x1,
        msidbComponentAttributesOptional = 0x2,
        msidbComponentAttributesRegistryKeyPath = 0x4,
        msidbComponentAttributesSharedDllRefCount = 0x8,
        msidbComponentAttributesPermanent = 0x10,
        /// <summary>
        /// Shares the 0x10 bit with Permanent, so a test for this value is also true whenever both
        /// RegistryKeyPath and Permanent are set.
        /// </summary>
        msidbComponentAttributesRegistryKeyModified = msidbComponentAttributesRegistryKeyPath | 0x10,
        msidbComponentAttributesODBCDataSource = 0x20,
        msidbComponentAttributesTransitive = 0x40,
        msidbComponentAttributesNeverOverwrite = 0x80,
        msidbComponentAttributes64bit = 0x100,
    }

    public enum FeatureAttributes
    {
        /// <summary>
        /// Not marked Flags, yet combinations such as FavorSource with UIDisallowAbsent are legal;
        /// FavorLocal, being zero, can only be found by excluding FavorSource.
        /// </summary>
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
        msidbFileAttributesDefault = 0x0,
        msidbFileAttributesReadOnly = 0x1,
        msidbFileAttributesHidden = 0x2,
        msidbFileAttributesSystem = 0x4,
        msidbFileAttributesVital = 0x200,
        msidbFileAttributesChecksum = 0x400,
        msidbFileAttributesPatchAdded = 0x1000,
        msidbFileAttributesNoncompressed = 0x2000,
        msidbFileAttributesCompressed = 0x4000,
    }

    [System.Flags]
    public enum CustomActionType
    {
        /// <summary>
        /// The low bits hold a type code, not single flags: TextData 0x3 is Dll and Exe together,
        /// and Rollback 0x500 overlaps InScript. Compare the masked field instead of testing single
        /// bits.
        /// </summary>
        msidbCustomActionTypeBinaryData = 0x0,
        msidbCustomActionTypeDll = 0x1,
        msidbCustomActionTypeExe = 0x2,
        msidbCustomActionTypeTextData = 0x3,
        msidbCustomActionTypeJScript = 0x5,
        msidbCustomActionTypeVBScript = 0x6,
        msidbCustomActionTypeInstall = 0x7,
        msidbCustomActionTypeSourceFile = 0x10,
        msidbCustomActionTypeDirectory = 0x20,
        msidbCustomActionTypeProperty = 0x30,
        msidbCustomActionTypeContinue = 0x40,
        msidbCustomActionTypeAsync = 0x80,
        msidbCustomActionTypeFirstSequence = 0x0100,
        msidbCustomActionTypeOncePerProcess = 0x0200,
        msidbCustomActionTypeClientRepeat = 0x0300,
        msidbCustomActionTypeInScript = 0x0400,
        msidbCustomActionTypeRollback = 0x0500,
        msidbCustomActionTypeCommit = 0x0600,
        msidbCustomActionTypeNoImpersonate = 0x0800,
        msidbCustomActionType64BitScript = 0x1000,
        msidbCustomActionTypeHideTarget = 0x2000,
        msidbCustomActionTypeTSAware = 0x4000,
    }
}
