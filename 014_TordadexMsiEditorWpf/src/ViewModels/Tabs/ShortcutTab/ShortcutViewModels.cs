using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>A line of the shortcuts list: a Shortcut row or an internet shortcut (.url IniFile row).</summary>
    public class ShortcutListItemViewModel
    {
        public ShortcutListItemViewModel(object mapItem)
        {
            MapItem = mapItem;
        }

        public object MapItem { get; }
    }

    /// <summary>The details of a Shortcut row.</summary>
    public class ShortcutDetailsViewModel : ViewModelBase
    {
        public ShortcutDetailsViewModel(Msi msi, ShortcutMapItem mapItem)
        {
            Msi = msi;
            MapItem = mapItem;
        }

        public Msi Msi { get; }

        public ShortcutMapItem MapItem { get; }

        public string Name => MapItem.CurrentMsiRow["Name"]?.ToString();

        public string Target => MapItem.CurrentMsiRow["Target"]?.ToString();
    }
}

namespace Tordadex.MsiEditor.Wpf.ViewModels.Tabs.ShortcutTab
{
    /// <summary>The details of an internet shortcut (the IniFile row of its .url file).</summary>
    public class UrlShortcutDetailsViewModel : ViewModelBase
    {
        public UrlShortcutDetailsViewModel(IniFileMapItem mapItem, Msi msi)
        {
            MapItem = mapItem;
            Msi = msi;
        }

        public IniFileMapItem MapItem { get; }

        public Msi Msi { get; }

        public string Name => MapItem.CurrentMsiRow["FileName"]?.ToString();

        public string Url => MapItem.CurrentMsiRow["Value"]?.ToString();
    }

    /// <summary>The URL typed in the new internet shortcut dialog.</summary>
    public class NewUrlShortcutDialogViewModel : ViewModelBase
    {
        private string url;

        public string Url
        {
            get { return url; }
            set { url = value; OnPropertyChanged(nameof(Url)); }
        }
    }
}
