/*
 * Holds one open package and builds its seven tab view models, handing this instance to all of
 * them except the registry tab, so they can reach the package, its lookups and undo/redo through
 * it. Several commands send their target, this view model and the command parameter to
 * IntegrityCheckerLauncher.InvokeEditorStoredCode, and those commands are disabled while the
 * package is read-only. Selecting the registry tab runs one of these commands. Refresh passes a
 * rebuild request on to the tabs that cache rows.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Models.UndoRedoHelpers;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.CustomActionTab;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.FeatureComponentTab;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.ShortcutTab;
using VALVINEX.Common.UI.Core;
using VALVINEX.Common.Utils.IntegrityCheckSupport;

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
            // Msi is set before any tab is created because FeatureComponentTabViewModel builds its
            // tree from owner.Msi inside its constructor.
            Msi = msi;
            TablesEditorViewModel = new TablesEditorViewModel(this);
            FeatureComponentTabViewModel = new FeatureComponentTabViewModel(this);
            FilesTabViewModel = new FilesTabViewModel(this);
            CustomActionViewModel = new CustomActionViewModel(this);
            PropertyTabViewModel = new PropertyTabViewModel(this);
            ShortcutTabViewModel = new ShortcutTabViewModel(this);
            RegistryTabViewModel = new RegistryTabViewModel();
            // The collection's order is the order in which the tabs are listed.
            Tabs = new ObservableCollection<IMainTabItemViewModel> { TablesEditorViewModel, FeatureComponentTabViewModel, FilesTabViewModel, CustomActionViewModel,
                PropertyTabViewModel, ShortcutTabViewModel, RegistryTabViewModel };
            // The field is set directly, so the SelectedTab setter logic, including the
            // registry-tab command, does not run during construction.
            selectedTab = TablesEditorViewModel;
            OpenRegistryTabCommand = Gate(EditorLaunchTargets.RegistryTab);
            ImportFilesCommand = Gate(EditorLaunchTargets.ImportFiles_FeatureComponentTab);
            ImportRegFilesCommand = Gate(EditorLaunchTargets.ImportRegFiles_FeatureComponentTab);
            CreateFileRowCommand = Gate(EditorLaunchTargets.CreateRow_FilTab);
            AddShortcutCommand = Gate(EditorLaunchTargets.AddShortcut_ShortcutTab);
            AddUrlShortcutCommand = Gate(EditorLaunchTargets.AddUrlShortcut_ShortcutTab);
            ImportShortcutCommand = Gate(EditorLaunchTargets.ImportShortcut_ShortcutTab);
        }

        // The jobs below run through the integrity gate (024's EditorLaunchTargets), whose stored code does them.
        public ICommand OpenRegistryTabCommand { get; }
        public ICommand ImportFilesCommand { get; }
        public ICommand ImportRegFilesCommand { get; }
        public ICommand CreateFileRowCommand { get; }
        public ICommand AddShortcutCommand { get; }
        public ICommand AddUrlShortcutCommand { get; }
        public ICommand ImportShortcutCommand { get; }

        private ICommand Gate(EditorLaunchTargets target)
        {
            // The command parameter is wrapped in a one-element array. CanExecute is checked again
            // on each query, so the commands switch off as soon as IsReadOnlyMode turns true.
            return new Command(o => IntegrityCheckerLauncher.InvokeEditorStoredCode(target, this, new[] { o }), o => !Msi.IsReadOnlyMode);
        }

        public Msi Msi { get; }

        public LookupMaps LookupMaps => Msi.LookupMaps;

        /// <summary>
        /// UndoRedoHelper.For is called on every access, so callers do not keep a helper of their
        /// own.
        /// </summary>
        public UndoRedoHelper UndoRedo => UndoRedoHelper.For(Msi);

        public ObservableCollection<IMainTabItemViewModel> Tabs { get; }

        public IMainTabItemViewModel SelectedTab
        {
            get { return selectedTab; }
            // The command runs before the field changes, so while it runs SelectedTab still
            // returns the previous tab. Choosing the registry tab again while it is already
            // selected does not rerun the command.
            set
            {
                // The registry tab is opened through the integrity gate (OpenRegistryTabCommand) when its entry is chosen.
                if (value == RegistryTabViewModel && selectedTab != value)
                    OpenRegistryTabCommand.Execute(value);
                selectedTab = value;
                OnPropertyChanged(nameof(SelectedTab));
            }
        }

        public TablesEditorViewModel TablesEditorViewModel { get; }

        public FeatureComponentTabViewModel FeatureComponentTabViewModel { get; }

        public FilesTabViewModel FilesTabViewModel { get; }

        public CustomActionViewModel CustomActionViewModel { get; }

        public PropertyTabViewModel PropertyTabViewModel { get; }

        public ShortcutTabViewModel ShortcutTabViewModel { get; }

        public RegistryTabViewModel RegistryTabViewModel { get; }

        /// <summary>
        /// For example, FilePath "C:\a\setup.msi" with TransformPath "C:\b\fix.mst" gives
        /// "setup.msi + fix.mst". Without a transform the title is just "setup.msi".
        /// </summary>
        public string Title => System.IO.Path.GetFileName(Msi.FilePath) +
                               (Msi.TransformPath == null ? string.Empty : " + " + System.IO.Path.GetFileName(Msi.TransformPath));

        /// <summary>After a row is added or deleted, undo/redo or a save the tabs show the rows anew.</summary>
        public void Refresh()
        {
            // The custom action and registry tabs are not called here. The custom action list is
            // rebuilt each time SequenceItems is read.
            TablesEditorViewModel.Refresh();
            FeatureComponentTabViewModel.Refresh();
            FilesTabViewModel.Refresh();
            PropertyTabViewModel.Refresh();
            ShortcutTabViewModel.Refresh();
        }
    }
}
