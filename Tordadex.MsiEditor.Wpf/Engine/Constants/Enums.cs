namespace Tordadex.MsiEditor.Constants
{
    /// <summary>
    /// The state a row shows in the grid's state column.
    /// </summary>
    public enum RowStateTypeEnum
    {
        None,
        Added,
        Updated,
        Removed
    }
}

namespace Tordadex.MsiEditor.Constants.Enums
{
    /// <summary>
    /// Change state of a row since the package was opened or last saved.
    /// </summary>
    public enum MsiRowState
    {
        Unchanged,
        Added,
        Updated,
        Deleted
    }

    /// <summary>
    /// Change state of a table.
    /// </summary>
    public enum MsiTableState
    {
        Unchanged,
        Added,
        Modified,
        Removed
    }

    /// <summary>
    /// How a column's value is edited (column-type descriptions).
    /// </summary>
    public enum MsiXmlColumnType
    {
        Regular,
        Lookup,
        SpecialLookup,
        Masked,
        Attributes,
        Flag,
        Enum,
        Check,
        Check24Bit,
        ImageBoolean,
        Guid
    }

    /// <summary>
    /// Which soft-validation rule applies to a column.
    /// </summary>
    public enum ValidationColumnType
    {
        None,
        Identifier,
        DefaultDir,
        ForeignKey,
        ForeignKeyWithZeroAsNull
    }

    /// <summary>
    /// Source of the suggestions of a special-lookup column.
    /// </summary>
    public enum SpecialLookupType
    {
        None,
        Property,
        Directory,
        Component,
        Feature,
        File,
        Binary,
        Icon,
        CustomAction,
        EnvironmentVariable
    }

    /// <summary>
    /// The sequence table a sequence item belongs to.
    /// </summary>
    public enum SequenceItemType
    {
        InstallExecuteSequenceItem,
        InstallUiSequenceItem,
        AdminExecuteSequenceItem
    }

    /// <summary>
    /// Kind of an item of the feature/component tree.
    /// </summary>
    public enum TreeItemType
    {
        Feature,
        Component,
        SubComponent
    }

    /// <summary>
    /// Names of the tables the editor knows.
    /// </summary>
    public static class MsiStandartTables
    {
        public enum MsiStandardTables
        {
            AdminExecuteSequence,
            Binary,
            Component,
            CustomAction,
            Directory,
            Feature,
            FeatureComponents,
            File,
            Icon,
            IniFile,
            InstallExecuteSequence,
            InstallUISequence,
            Media,
            ODBCDataSource,
            Property,
            Registry,
            Shortcut
        }

        public enum MsiCustomTables
        {
            Copyright_WAPXT_ABC
        }
    }
}
