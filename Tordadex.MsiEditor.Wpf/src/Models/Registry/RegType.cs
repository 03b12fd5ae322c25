namespace Tordadex.MsiEditor.Wpf.Models.Registry.ValuesParsing
{
    /// <summary>The kind of a registry value as the Registry table writes it (#, #x, [~] prefixes).</summary>
    public enum RegType
    {
        String,
        ExpandString,
        Dword,
        Binary,
        MultiBinary,
        MultiString
    }
}
