using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Tordadex.MsiEditor.Wpf.ViewModels.Tree;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>The feature shown in the feature parameters panel.</summary>
    public class FeatureParametersViewModel : ViewModelBase
    {
        private FeatureTreeItem item;

        public void UpdateViewModel(FeatureTreeItem featureTreeItem)
        {
            item = featureTreeItem;
            OnPropertyChanged(string.Empty);
        }

        public string Name => item?.Name;

        public string Title => item?.Row["Title"]?.ToString();

        public string Parent => item?.Row["Feature_Parent"]?.ToString();
    }

    /// <summary>The component shown in the component parameters panel.</summary>
    public class ComponentParametersViewModel : ViewModelBase
    {
        private ComponentTreeItem item;

        public void UpdateViewModel(ComponentTreeItem componentTreeItem)
        {
            item = componentTreeItem;
            OnPropertyChanged(string.Empty);
        }

        public string Name => item?.Name;

        public string ComponentId => item?.Row["ComponentId"]?.ToString();

        public string Directory => item?.Row["Directory_"]?.ToString();
    }

    /// <summary>The dialog choosing a target directory: the directory chosen in its tree.</summary>
    public class SelectFileOrFolderDialogViewModel : ViewModelBase
    {
        private UITargetTreeItem selectedTagetTreeItem;

        public UITargetTreeItem SelectedTagetTreeItem
        {
            get { return selectedTagetTreeItem; }
            set { selectedTagetTreeItem = value; OnPropertyChanged(nameof(SelectedTagetTreeItem)); }
        }
    }

    /// <summary>The templates a new package can be made from (the .msi files of the Templates folder).</summary>
    public class SelectTemplateViewModel : ViewModelBase
    {
        public string Folder { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");

        public IEnumerable<string> Templates =>
            Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.msi").Select(Path.GetFileName).ToList() : new List<string>();

        public string SelectedTemplate { get; set; }
    }

    /// <summary>The rows that refer to the chosen row; going to one shows its table.</summary>
    public class RowReferencesViewModel : ViewModelBase
    {
        public ObservableCollection<object> References { get; } = new ObservableCollection<object>();

        public void GoToTable(string tableName)
        {
            var tables = Configuration.GeneralConfig.MainWindowViewModel?.CurrentView?.TablesEditorViewModel;
            if (tables != null && tableName != null)
                tables.CurrentTable = tables.Tables.FirstOrDefault(t => t.TableName == tableName) ?? tables.CurrentTable;
        }
    }
}

namespace Tordadex.MsiEditor.Wpf.ViewModels.Tabs.CustomActionTab
{
    /// <summary>The details of a custom action (editing one goes through the integrity gate).</summary>
    public class CustomActionDetailsViewModel : ViewModelBase
    {
        public event EventHandler WindowClose;

        public void Close() => WindowClose?.Invoke(this, EventArgs.Empty);
    }
}
