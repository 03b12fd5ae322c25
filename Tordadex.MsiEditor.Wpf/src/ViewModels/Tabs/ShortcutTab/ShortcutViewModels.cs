using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Tordadex.MsiEditor.Constants.Enums;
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

        public string Name => MapItem.Name;

        public string Target => MapItem.Target;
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

        public string Name => MapItem.FileName;

        public string Url => MapItem.Value;
    }

    /// <summary>
    /// The shortcuts tab: the Shortcut rows and the internet shortcuts (the URL rows of .url files in IniFile), whose
    /// details ShortcutViewConverter and MvcUrlShortcutItem build. Adding and importing shortcuts are the package's commands
    /// through the integrity gate (EditorLaunchTargets.AddShortcut_ShortcutTab, AddUrlShortcut_ShortcutTab, ImportShortcut_ShortcutTab).
    /// </summary>
    public class ShortcutTabViewModel : ViewModelBase, IMainTabItemViewModel
    {
        private readonly MsiViewModel owner;
        private ShortcutListItemViewModel selectedShortcut;

        public ShortcutTabViewModel(MsiViewModel owner)
        {
            this.owner = owner;
            Refresh();
        }

        public string Header => "Shortcuts";

        public MainTabItemType GetTabItemType() => MainTabItemType.Shortcuts;

        public Msi Msi => owner.Msi;

        public ICommand AddShortcutCommand => owner.AddShortcutCommand;

        public ICommand AddUrlShortcutCommand => owner.AddUrlShortcutCommand;

        public ICommand ImportShortcutCommand => owner.ImportShortcutCommand;

        public ObservableCollection<ShortcutListItemViewModel> Shortcuts { get; } = new ObservableCollection<ShortcutListItemViewModel>();

        public ShortcutListItemViewModel SelectedShortcut
        {
            get { return selectedShortcut; }
            set { selectedShortcut = value; OnPropertyChanged(nameof(SelectedShortcut)); }
        }

        public void Refresh()
        {
            Shortcuts.Clear();
            foreach (var row in Rows("Shortcut"))
                Shortcuts.Add(new ShortcutListItemViewModel(new ShortcutMapItem(row)));
            foreach (var item in Rows("IniFile").Select(r => new IniFileMapItem(r)))
            {
                if (item.FileName?.EndsWith(".url", StringComparison.OrdinalIgnoreCase) == true && string.Equals(item.Key, "URL", StringComparison.OrdinalIgnoreCase))
                    Shortcuts.Add(new ShortcutListItemViewModel(item));
            }
        }

        private IEnumerable<MsiRow> Rows(string tableName)
        {
            return Msi.Tables.Contains(tableName) ? Msi.Tables[tableName].Rows.Where(r => r.RowState != MsiRowState.Deleted) : Enumerable.Empty<MsiRow>();
        }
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
