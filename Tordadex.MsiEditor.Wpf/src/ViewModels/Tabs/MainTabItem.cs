namespace Tordadex.MsiEditor.Wpf.ViewModels.Tabs
{
    /// <summary>The kinds of the main window's tabs (the designer shows an image for each).</summary>
    public enum MainTabItemType
    {
        Tables,
        FeatureComponent,
        FilesAdd,
        MediaDiskId,
        Shortcuts,
        Registry,
        Action,
        Drivers,
        Services,
        Property,
        SummaryInfo,
        Upgrade,
        AppEventMapping
    }

    /// <summary>The view model of a tab of the main window.</summary>
    public interface IMainTabItemViewModel
    {
        string Header { get; }

        MainTabItemType GetTabItemType();
    }

    /// <summary>The view of a tab of the main window.</summary>
    public interface IMainTabItemControl
    {
        IMainTabItemViewModel GetMainTabItemViewModel();
    }
}
