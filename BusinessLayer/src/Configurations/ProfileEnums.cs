namespace MsiGenerator.Configuration
{
    /// <summary>
    /// Which captured shortcuts become advertised shortcuts.
    /// </summary>
    public enum ShortcutsParseType
    {
        IsAdvertized,
        AllAdvertized,
        NoneAdvertized,
        OnlyExe
    }
}

namespace MsiGenerator.Configuration.Enums
{
    /// <summary>
    /// Whether captured permissions are written into the package.
    /// </summary>
    public enum ApplyToMsiType
    {
        None,
        Always
    }

    /// <summary>
    /// How a captured INI file goes into the package: parsed into IniFile rows, extracted as a
    /// file, or removed.
    /// </summary>
    public enum IniFileMode
    {
        Parse,
        Extract,
        Remove
    }

    /// <summary>
    /// What happened to an INI value between the snapshots (the "action" attribute).
    /// </summary>
    public enum ValuesAction
    {
        added,
        changed,
        deleted
    }

    /// <summary>
    /// How a changed INI value changed (the "actionType" attribute).
    /// </summary>
    public enum ValuesActionType
    {
        appended,
        subtracted
    }
}
