namespace MSIGeneratorWPF.UI.Wizards.TailoringEntities
{
    /// <summary>
    /// How a tailored item came about. The wizard's names are aliases of the ones the transform
    /// builder acts on: a changed item (ItemState) is Updated, a new one (NewItem) Added, a
    /// deleted one (ItemSetDeleted) Removed.
    /// </summary>
    public enum ItemCapturedState
    {
        Updated,
        Added,
        Removed,
        AddedByUser,
        Captured,
        ItemState = Updated,
        NewItem = Added,
        ItemSetDeleted = Removed
    }

    /// <summary>
    /// Install state of a feature: installed locally, advertised (installed on demand), run from
    /// source, or not installed.
    /// </summary>
    public enum FeatureItemValue
    {
        InstalledLocaly,
        Advertised,
        RunFromSource,
        NotInstalled,
        Installed = InstalledLocaly,
        Local = InstalledLocaly,
        InstalledOnDemand = Advertised,
        NotInstall = NotInstalled
    }
}
