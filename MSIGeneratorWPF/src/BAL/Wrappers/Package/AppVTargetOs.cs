namespace MSIGeneratorWPF.BAL.Wrappers.Package
{
    /// <summary>
    /// App-V target OS for shortcut path recognition (AppVTargetOsSelectionWindow).
    /// </summary>
    public enum AppVTargetOs
    {
        Win8OrBelow,
        Win81OrLater
    }
}
