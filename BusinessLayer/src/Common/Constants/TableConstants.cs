namespace BusinessLayer.Common.Constants
{
    /// <summary>
    /// Column types of DataLayer.DataHelper.SqlConstructor.Type.
    /// </summary>
    public static class DataTypes
    {
        public const string Str = "Str";
        public const string Num = "Num";
    }

    /// <summary>
    /// Names of MSI tables written through DataHelper.
    /// </summary>
    public static class TableNames
    {
        public const string ServiceControl = "ServiceControl";
        public const string WiseRelease = "WiseRelease";
        public const string WiseSourcePath = "WiseSourcePath";
    }

    /// <summary>
    /// Names of MSI columns written through DataHelper.
    /// </summary>
    public static class ColumnNames
    {
        public const string Arguments = "Arguments";
        public const string Attributes = "Attributes";
        public const string BaseLanguage = "BaseLanguage";
        public const string BaseMedia = "BaseMedia";
        public const string BaseRelease = "BaseRelease";
        public const string Component_ = "Component_";
        public const string Date = "Date";
        public const string Description = "Description";
        public const string DotNetFXUpdateUrl = "DotNetFXUpdateUrl";
        public const string DotNetFXUrl = "DotNetFXUrl";
        public const string DotNetVersion = "DotNetVersion";
        public const string Event = "Event";
        public const string FileName = "FileName";
        public const string File_ = "File_";
        public const string InstMsi3Url = "InstMsi3Url";
        public const string InstMsi3Version = "InstMsi3Version";
        public const string InstMsiUrl = "InstMsiUrl";
        public const string InstMsiVersion = "InstMsiVersion";
        public const string InstMsiVistaUrl = "InstMsiVistaUrl";
        public const string InstMsiVistaVersion = "InstMsiVistaVersion";
        public const string InstMsiWUrl = "InstMsiWUrl";
        public const string InstMsiWVersion = "InstMsiWVersion";
        public const string MsiUrl = "MsiUrl";
        public const string Name = "Name";
        public const string Password = "Password";
        public const string ProjectName = "ProjectName";
        public const string ProjectPath = "ProjectPath";
        public const string Release = "Release";
        public const string ReleaseType = "ReleaseType";
        public const string ServiceControl = "ServiceControl";
        public const string SourcePath = "SourcePath";
        public const string SvsExcludes = "SvsExcludes";
        public const string ThemeType = "ThemeType";
        public const string Wait = "Wait";
    }
}
