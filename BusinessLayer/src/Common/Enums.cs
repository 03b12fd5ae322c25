namespace BusinessLayer.Common
{
    /// <summary>
    /// The kinds of regular expression lists. Screens list Enum.GetNames of it and select by the
    /// value, so the values run 0, 1, 2... and no value has a second name.
    /// </summary>
    public enum RegExpType
    {
        AppSetting,
        IniFile,
        FileAppend,
        Shortcuts,
        AppInstallerFiles,
        SnapFiles,
        NonSnapFiles
    }

    /// <summary>
    /// Whether a rule takes things in or leaves them out. Its names are written to files and
    /// listed by screens, so each value has one name.
    /// </summary>
    public enum ActionType
    {
        Inclusion,
        Exclusion
    }

    /// <summary>
    /// The kinds of captured resources an exclusion list names.
    /// </summary>
    public enum ResourceType
    {
        File,
        Directory,
        Registry,
        Service,
        Variable,
        Printer,
        NetworkDrive,
        NetworkConnection
    }

    public enum AppliedToTypeForShotcuts
    {
        Desktop,
        QuickLaunch,
        Uninstall
    }

    public enum AppliedToTypeForSnapFiles
    {
        FileName,
        FileExtention
    }

    /// <summary>
    /// Name: a registry value name; Key: an INI key; Value: the value text.
    /// </summary>
    public enum AppliedToTypeForAppSetting
    {
        Name,
        Value,
        Key
    }

    public enum AppliedToTypeForFileExtension
    {
        FileExtention
    }

    /// <summary>
    /// A rule of a regular expression list as the settings keep it.
    /// </summary>
    public class RegExpData
    {
        public RegExpData(bool isInclusion, string appliedTo, string value, string description)
        {
            IsInclusion = isInclusion;
            AppliedTo = appliedTo;
            Value = value;
            Description = description;
        }

        public bool IsInclusion { get; set; }

        public string AppliedTo { get; set; }

        public string Value { get; set; }

        public string Description { get; set; }
    }
}
