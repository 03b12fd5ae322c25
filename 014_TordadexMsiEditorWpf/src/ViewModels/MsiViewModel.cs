using System.Collections.ObjectModel;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Models.UndoRedoHelpers;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.CustomActionTab;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.FeatureComponentTab;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// An open package: its tables, lookups, edits (undo/redo) and the tabs that show it.
    /// </summary>
    public class MsiViewModel : ViewModelBase
    {
        private IMainTabItemViewModel selectedTab;

        public MsiViewModel(Msi msi)
        {
            Msi = msi;
            TablesEditorViewModel = new TablesEditorViewModel(this);
            FeatureComponentTabViewModel = new FeatureComponentTabViewModel(this);
            FilesTabViewModel = new FilesTabViewModel(this);
            CustomActionViewModel = new CustomActionViewModel(this);
            Tabs = new ObservableCollection<IMainTabItemViewModel> { TablesEditorViewModel, FeatureComponentTabViewModel, FilesTabViewModel, CustomActionViewModel };
            selectedTab = TablesEditorViewModel;
        }

        public Msi Msi { get; }

        public LookupMaps LookupMaps => Msi.LookupMaps;

        public UndoRedoHelper UndoRedo => UndoRedoHelper.For(Msi);

        public ObservableCollection<IMainTabItemViewModel> Tabs { get; }

        public IMainTabItemViewModel SelectedTab
        {
            get { return selectedTab; }
            set { selectedTab = value; OnPropertyChanged(nameof(SelectedTab)); }
        }

        public TablesEditorViewModel TablesEditorViewModel { get; }

        public FeatureComponentTabViewModel FeatureComponentTabViewModel { get; }

        public FilesTabViewModel FilesTabViewModel { get; }

        public CustomActionViewModel CustomActionViewModel { get; }

        public string Title => System.IO.Path.GetFileName(Msi.FilePath) +
                               (Msi.TransformPath == null ? string.Empty : " + " + System.IO.Path.GetFileName(Msi.TransformPath));

        /// <summary>After undo/redo or a save the tabs show the rows anew.</summary>
        public void Refresh()
        {
            TablesEditorViewModel.Refresh();
            FeatureComponentTabViewModel.Refresh();
            FilesTabViewModel.Refresh();
        }
    }
}
