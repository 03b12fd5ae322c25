using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.AppX.Manifest;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.AppX;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using Microsoft.Win32;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.WindowsAPICodePack.Dialogs;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab;
using MSIGeneratorWPF.Collections;
using MSIGeneratorWPF.UI.Windows;
using VALVINEX.Common.Logging;
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.ThinAppBuilder.Project;
using VALVINEX.Common.UI.Core;
using VALVINEX.Common.Utils.IntegrityCheckSupport;
using VALVINEX.CommonRegistryFileParser.BaseRealization.BaseRegistryParser;
using VALVINEX.CommonRegistryFileParser.BaseRealization.Repository;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The project editor's root view model (FormName.CreateMSI, MainWindow): the opened project's
    /// tabs, the files/registry trees with their selection and focus, and the package builds,
    /// which run on Pools.BackgroundWorker.
    /// </summary>
    public class CreateMSIWrapper : BasicWrapper
    {
        private CreateMsiTabs currentTab;
        private TreeViewItemShortNew selectedItem;
        private object lastSortedHeader; // a GridViewColumnHeader: kept untyped so the class loads where WPF can't (LicenseChecker's checks)
        private ListSortDirection lastSortDirection = ListSortDirection.Descending;
        private string lastSortBy;
        private bool msmCheckStarted;
        private readonly Dictionary<HeaderType, Header> headersRegistry = RegistryHeaders();

        public CreateMSIWrapper()
        {
            CheckForMsmResetEventNewDesign = new ManualResetEventSlim(false);
            CheckForLicenseResetEventNewDesign = new ManualResetEventSlim(false);
            var diff = Context.DiffModel;
            ApplicationWrapper = new ApplicationTabWrapper();
            SystemResourcesWrapper = new SystemResourcesTabWrapper(diff);
            PermissionsTabWrapper = new PermissionsTabWrapper(diff);
            AppV5Wrapper = new AppV5Wrapper(Context);
            AppvFtaWrapper = new AppvFtaWrapper(diff);
            AppxApplicationManageWrapper = new AppxApplicationManageWrapper(diff);
            DynamicContextMenuWrapper = new ContextMenuWrapper(this);
            ShortcutTabWrapper = new ShortcutTabWrapper();
            CopyFilesToDiff = GeneralConfiguration.CopyFiles;
            Messenger.Default.Register<CreateMsiLogEvent>(this, e => OnPropertyChanged("ProgressTime"));
            RefreshTrees();
        }

        public CreatePackageContext Context
        {
            get { return PackageContextManager.Instance.GetContext(); }
        }

        #region Tabs

        public ApplicationTabWrapper ApplicationWrapper { get; private set; }

        public SystemResourcesTabWrapper SystemResourcesWrapper { get; private set; }

        public PermissionsTabWrapper PermissionsTabWrapper { get; private set; }

        public AppV5Wrapper AppV5Wrapper { get; private set; }

        public AppvFtaWrapper AppvFtaWrapper { get; private set; }

        public AppxApplicationManageWrapper AppxApplicationManageWrapper { get; private set; }

        public ContextMenuWrapper DynamicContextMenuWrapper { get; private set; }

        public ShortcutTabWrapper ShortcutTabWrapper { get; private set; }

        public CreateMsiTabs CurrentTab
        {
            get { return currentTab; }
            set
            {
                currentTab = value;
                OnPropertyChanged("CurrentTab");
            }
        }

        #endregion

        #region Files and registry trees

        public DispatchedObservableCollection<TreeViewItemShortNew> FileTreeItems { get; private set; }

        public DispatchedObservableCollection<TreeViewItemShortNew> FileTreeItemsExcl { get; private set; }

        public DispatchedObservableCollection<TreeViewItemShortNew> FileListItems { get; private set; }

        public DispatchedObservableCollection<TreeViewItemShortNew> RegistryTreeItems { get; private set; }

        public DispatchedObservableCollection<TreeViewItemShortNew> RegistryTreeItemsExcl { get; private set; }

        public DispatchedObservableCollection<TreeViewItemShortNew> RegistryListItems { get; private set; }

        public DispatchedObservableCollection<TreeViewItemShortNew> RegistryListItemsExcl { get; private set; }

        public TreeViewItemShortNew SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        public bool InclTreeViewIsFocused { get; set; }

        public bool ExclTreeViewIsFocused { get; set; }

        public bool TreeViewIsChecked { get; set; }

        public bool TreeListIsChecked { get; set; }

        public bool ListViewIsChecked { get; set; }

        public bool IsAlwaysExcludeButtonPressed { get; set; }

        /// <summary>The builds generate new GUIDs, and GUID fields are then checked.</summary>
        public bool ChechGenerateGUIDs { get; set; }

        /// <summary>The captured files are copied into the project folder.</summary>
        public bool CopyFilesToDiff { get; set; }

        /// <summary>
        /// The time since the process began (GeneralConfiguration.ProccesStartTime, set where each
        /// capture or start begins), as the capture shows it; the build log stamps its lines with it.
        /// </summary>
        public string ProgressTime
        {
            get
            {
                var time = DateTime.Now.Subtract(GeneralConfiguration.ProccesStartTime);
                return (time.Hours == 0 ? string.Empty : time.Hours.ToString("D2") + ":") + time.Minutes.ToString("D2") + ":" + time.Seconds.ToString("D2");
            }
        }

        public string MstFilePath
        {
            get { return Context.MstFilePath; }
            set { Context.MstFilePath = value; OnPropertyChanged("MstFilePath"); }
        }

        public string MstFileName
        {
            get { return Context.MstFileName; }
            set { Context.MstFileName = value; OnPropertyChanged("MstFileName"); }
        }

        /// <summary>Set when the merge-module check has ended (LicenseChecker waits for it).</summary>
        public ManualResetEventSlim CheckForMsmResetEventNewDesign { get; private set; }

        /// <summary>Set when the licence check has shown its window.</summary>
        public ManualResetEventSlim CheckForLicenseResetEventNewDesign { get; private set; }

        /// <summary>
        /// The trees of the files and registry tabs, built again from the project: the include side's
        /// items and the exclusion side's own items, each list filtered by its side.
        /// </summary>
        public void RefreshTrees()
        {
            FileTreeItems = CreateMsiViewModelHelper.GetFileTreeViewItemsFromModel(Context.DiffModel.LocalDrives.Drives);
            FileTreeItemsExcl = CreateMsiViewModelHelper.GetFileTreeViewItemsFromModel(Context.DiffModel.LocalDrives.Drives);
            FileListItems = CreateMsiViewModelHelper.GetFileListViewItemsFromTree(FileTreeItems);
            RegistryTreeItems = CreateMsiViewModelHelper.GetRegistryTreeViewItemsFromModel(Context.DiffModel.Registry.RootKeys);
            RegistryTreeItemsExcl = CreateMsiViewModelHelper.GetRegistryTreeViewItemsFromModel(Context.DiffModel.Registry.RootKeys);
            RegistryListItems = CreateMsiViewModelHelper.GetRegistryListViewItemsFromModel(RegistryTreeItems);
            RegistryListItemsExcl = CreateMsiViewModelHelper.GetRegistryListViewItemsFromModel(RegistryTreeItemsExcl);
            CollectionViewSource.GetDefaultView(RegistryListItems).Filter = CreateMsiWrapperHelper.GetFilterListViewRegistryIncl(headersRegistry);
            CollectionViewSource.GetDefaultView(RegistryListItemsExcl).Filter = CreateMsiWrapperHelper.GetFilterListViewRegistryExcl(headersRegistry);
            RefreshVisibility();
            OnPropertyChanged("FileTreeItems");
            OnPropertyChanged("FileTreeItemsExcl");
            OnPropertyChanged("FileListItems");
            OnPropertyChanged("RegistryTreeItems");
            OnPropertyChanged("RegistryTreeItemsExcl");
            OnPropertyChanged("RegistryListItems");
            OnPropertyChanged("RegistryListItemsExcl");
        }

        /// <summary>
        /// What each side shows, after the project is read and after each include or exclude.
        /// </summary>
        private void RefreshVisibility()
        {
            CreateMsiViewModelHelper.SetVisibleItems(FileTreeItems.Concat(RegistryTreeItems), true);
            CreateMsiViewModelHelper.SetVisibleItems(FileTreeItemsExcl.Concat(RegistryTreeItemsExcl), false);
            CollectionViewSource.GetDefaultView(RegistryListItems).Refresh();
            CollectionViewSource.GetDefaultView(RegistryListItemsExcl).Refresh();
        }

        /// <summary>
        /// The registry lists' column filters, with every value type shown on both sides.
        /// </summary>
        private static Dictionary<HeaderType, Header> RegistryHeaders()
        {
            var headers = CreateMsiWrapperHelper.CreateHeadersRegistry();
            var type = headers[HeaderType.Type];
            foreach (var name in Enum.GetNames(typeof(RegistryDataType)))
            {
                type.Filters.Add(new HeaderCheckBoxWrapper(type, "Incl") { IsChecked = true, Name = name, IsVisible = true });
                type.FiltersExcl.Add(new HeaderCheckBoxWrapper(type, "Excl") { IsChecked = true, Name = name, IsVisible = true });
            }
            return headers;
        }

        /// <summary>
        /// Sorts the registry lists by the column (a second click on the same column reverses).
        /// </summary>
        public void Sort(string sortBy, string headerType)
        {
            lastSortDirection = sortBy == lastSortBy && lastSortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            lastSortBy = sortBy;
            foreach (var items in new[] { RegistryListItems, RegistryListItemsExcl })
            {
                ICollectionView view = CollectionViewSource.GetDefaultView(items);
                view.SortDescriptions.Clear();
                view.SortDescriptions.Add(new SortDescription(sortBy, lastSortDirection));
                view.Refresh();
            }
        }

        /// <summary>
        /// Sorts the list through its own sort and shows the direction's arrow on the column.
        /// </summary>
        public void ShowSortingArrow(GridViewColumnHeader header, ListView listView, string sortBy, Func<string, ListView, ListSortDirection?> sort)
        {
            var direction = sort(sortBy, listView);
            var lastColumn = (lastSortedHeader as GridViewColumnHeader)?.Column;
            if (lastColumn != null)
            {
                lastColumn.HeaderTemplate = null;
            }
            lastSortedHeader = header;
            if (direction == null || header.Column == null)
            {
                return;
            }
            header.Column.HeaderTemplate = System.Windows.Application.Current.TryFindResource(
                direction == ListSortDirection.Ascending ? "HeaderTemplateArrowUp" : "HeaderTemplateArrowDown") as DataTemplate;
        }

        #endregion

        #region Tree commands

        // Like their context-menu entries, the commands on the selected item wait for a selection.
        public ICommand InclCommand => new BaseCommand(o => SetIncluded(true), o => SelectedItem != null);

        public ICommand ExclCommand => new BaseCommand(o => SetIncluded(false), o => SelectedItem != null);

        public ICommand JumpToCommand => new BaseCommand(o => CreateMsiViewModelHelper.JumpTo(SelectedItem.DiffFileNode), o => SelectedItem != null);

        public ICommand ExportCommand => new BaseCommand(Export, o => SelectedItem != null);

        public ICommand ImportRegistryCommand => new BaseCommand(ImportRegistry);

        public ICommand CreateDriveCommand => new BaseCommand(CreateDrive);

        public ICommand CreateFolderCommand => new BaseCommand(CreateFolder);

        public ICommand ImportFolderCommand => new BaseCommand(ImportFolder);

        public ICommand ImportFilesCommand => new BaseCommand(ImportFiles);

        public ICommand AddToExclusionListCommand => new BaseCommand(AddToExclusionList);

        private void SetIncluded(bool incl)
        {
            SelectedItem.IsIncluded = incl;
            SelectedItem.SetInclOrExclForChild(incl);
            DiffFile.IsChanged = true;
            RefreshVisibility();
        }

        private void Export(object args)
        {
            var errors = CreateMsiViewModelHelper.Export(SelectedItem.DiffFileNode, args as System.Collections.IList, SelectedItem, InclTreeViewIsFocused);
            foreach (var error in errors)
            {
                Logger.Log(LogLevel.Error, error.Key.FullPath + ": " + error.Value);
            }
        }

        /// <summary>
        /// Adds the first drive letter the project does not have yet (D: to Z:).
        /// </summary>
        private void CreateDrive(object args)
        {
            var drives = Context.DiffModel.LocalDrives;
            var letter = Enumerable.Range('D', 23).Select(c => (char)c)
                .FirstOrDefault(c => drives.Drives.All(d => !string.Equals(d.Name, c + ":", StringComparison.OrdinalIgnoreCase)));
            if (letter != default(char) && drives.CreateDrive(letter))
            {
                DiffFile.IsChanged = true;
                RefreshTrees();
            }
        }

        /// <summary>
        /// Adds a folder under the selected one, named in the folder dialog; the dialog's hint
        /// refuses an empty name or a name the folder holds already, its error characters no name takes.
        /// </summary>
        private void CreateFolder(object args)
        {
            var directory = SelectedItem?.DiffFileNode as TDirectory;
            if (directory == null)
            {
                return;
            }
            var taken = directory.SubDirectories.Select(d => d.Name).Concat(directory.Files.Select(f => f.Name)).Select(Regex.Escape);
            var nameMask = new Regex(@"^(?!(?:" + string.Join("|", taken) + @")$).*\S", RegexOptions.IgnoreCase);
            var dialog = new CreateDirectoryForListViewWrapper();
            dialog.Initialize(null, new[] { directory.FullPath }, directory.FullPath, null, null, nameMask, new Regex(@"[\\/:*?""<>|]"));
            Pools.Wrappers[FormName.CreateDirectoryForListView] = dialog;
            Pools.ShowDialog(FormName.CreateDirectoryForListView);
            if (CreateDirectoryForListViewWrapper.Result != MessageBoxResult.OK)
            {
                return;
            }
            directory.AddDirectory(new TDirectory(dialog.Input));
            DiffFile.IsChanged = true;
            RefreshTrees();
        }

        private void ImportFiles(object args)
        {
            var directory = SelectedItem?.DiffFileNode as TDirectory;
            var dialog = new OpenFileDialog { Multiselect = true, CheckFileExists = true };
            if (directory == null || dialog.ShowDialog() != true)
            {
                return;
            }
            // The import is a stored code section behind the integrity gate (GeneratorLaunchTargets.ImportFiles).
            IntegrityCheckerLauncher.InvokeGeneratorStoredCode(GeneratorLaunchTargets.ImportFiles, this, new object[] { directory, dialog.FileNames });
            DiffFile.IsChanged = true;
            RefreshTrees();
        }

        private void ImportFolder(object args)
        {
            var directory = SelectedItem?.DiffFileNode as TDirectory;
            if (directory == null)
            {
                return;
            }
            using (var dialog = new CommonOpenFileDialog { IsFolderPicker = true })
            {
                if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
                {
                    return;
                }
                IntegrityCheckerLauncher.InvokeGeneratorStoredCode(GeneratorLaunchTargets.ImportFiles, this, new object[] { directory, new[] { dialog.FileName } });
            }
            DiffFile.IsChanged = true;
            RefreshTrees();
        }

        /// <summary>
        /// Imports a .reg file into the project's registry.
        /// </summary>
        private void ImportRegistry(object args)
        {
            var dialog = new OpenFileDialog { Filter = "Registry files|*.reg", CheckFileExists = true };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            var repository = new CommonRegistryRepository();
            var parser = new BaseRegistryFileParser(repository, CancellationToken.None);
            parser.SetAndCheckRegistryFile(dialog.FileName);
            parser.ParseRegistryFile();
            foreach (var rootKey in repository.GetTreeCollection())
            {
                Context.DiffModel.Registry.AddKey(new TRegKey(rootKey));
            }
            DiffFile.IsChanged = true;
            RefreshTrees();
        }

        /// <summary>
        /// Adds the selected folder, file, key or value to the exclusion list whose menu entry was
        /// chosen (the argument is the list's name, the menu entry's header), in that list's file.
        /// </summary>
        private void AddToExclusionList(object args)
        {
            var configuration = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper;
            var list = configuration?.ConfigModel.ExcLists.FirstOrDefault(l => l.Name == args as string);
            var node = SelectedItem?.DiffFileNode;
            if (list == null || node == null)
            {
                return;
            }
            configuration.ConfigModel.SelectedExcList = list;
            var editor = new StandardExclusionFileEditWrapper();
            switch (node.ItemType)
            {
                case TNode.NodeType.Directory:
                    editor.Directories.Add(new ExcItem(ActionType.Exclusion, ResourceType.Directory, node.FullPath, string.Empty, string.Empty, node.FullPath, string.Empty, string.Empty));
                    break;
                case TNode.NodeType.File:
                    editor.Files.Add(new ExcItem(ActionType.Exclusion, ResourceType.File, ((TFile)node).ParentDirectory.FullPath, node.Name, string.Empty, ((TFile)node).ParentDirectory.FullPath, node.Name, string.Empty));
                    break;
                case TNode.NodeType.RegValue:
                    var key = ((TRegValue)node).ParentKey.FullPath;
                    editor.Registry.Add(new ExcItem(ActionType.Exclusion, ResourceType.Registry, key, node.Name, string.Empty, key, node.Name, string.Empty));
                    break;
                default:
                    editor.Registry.Add(new ExcItem(ActionType.Exclusion, ResourceType.Registry, node.FullPath, string.Empty, string.Empty, node.FullPath, string.Empty, string.Empty));
                    break;
            }
            editor.Flush();
        }

        #endregion

        #region Project and builds

        public ICommand SavePackageCommand => new BaseCommand(o => SavePackage());

        /// <summary>
        /// Builds the package of the kind chosen on the application tab (MSI, MST, App-V 5, AppX,
        /// ThinApp) in the background, through the integrity gate.
        /// </summary>
        public ICommand CreatePackageCommand => new BaseCommand(o => CreatePackage(), o => !Context.CreatePackageIsRunning && IsEnabled);

        public void SavePackage()
        {
            new TSerializer<DiffFile>().Save(Context.DiffModel, GeneralConfiguration.DiffFileLocation);
            DiffFile.IsChanged = false;
        }

        public void CreatePackage()
        {
            SavePackage();
            Context.CreatePackageIsRunning = true;
            var diff = Context.DiffModel;
            switch (GeneralConfiguration.PackageType)
            {
                case PackageType.Mst:
                    Build(GeneratorLaunchTargets.BuildMsiMst, GeneralConfiguration.VendorMsiFileName, MstFilePath, GeneralConfiguration.LogFileForVendoMsi, ProductProperties(), Context);
                    break;
                case PackageType.Appv5:
                    Build(GeneratorLaunchTargets.BuildAppv, diff, AppV5Wrapper.PackageFolder, Context);
                    break;
                case PackageType.AppX:
                    Func<string, List<string>, bool> manifestsAccepted = AppxManifestsAccepted;
                    Build(GeneratorLaunchTargets.BuildAppX, diff, ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), Context,
                        manifestsAccepted, TargetArchitectures(diff.AppXProperties));
                    break;
                case PackageType.ThinApp:
                    var msiParams = new BuildMsiParams
                    {
                        MsiFilename = diff.ThinAppParams.MsiFileName,
                        MsiUpgradeCode = diff.ThinAppParams.MsiUpgradeCode
                    };
                    Build(GeneratorLaunchTargets.BuildThinApp, diff, GeneralConfiguration.DiffFileLocation, true, msiParams, Context);
                    break;
                default:
                    GeneralConfiguration.MsiFileName = Context.MsiFilePath ?? ZlpPathHelper.ChangeExtension(GeneralConfiguration.DiffFileLocation, "msi");
                    Build(GeneratorLaunchTargets.BuildMsiMst, ProductProperties(), Context);
                    break;
            }
        }

        /// <summary>
        /// The build is a stored code section: it runs through the integrity gate with the build's
        /// inputs, and a failed check stops it there (the launcher throws).
        /// </summary>
        private void Build(GeneratorLaunchTargets target, params object[] parameters)
        {
            IntegrityCheckerLauncher.InvokeGeneratorStoredCode(target, this, parameters);
        }

        /// <summary>
        /// The AppX build's question after its manifests are made: the window shows the manifest
        /// folder and files, and the build goes on only when the user answers OK.
        /// </summary>
        private static bool AppxManifestsAccepted(string manifestFolder, List<string> manifestFileNames)
        {
            var message = manifestFolder + Environment.NewLine + string.Join(Environment.NewLine, manifestFileNames);
            return System.Windows.Application.Current.Dispatcher.Invoke(() => new AppxManifestValidationErrorWindow(message).ShowDialog() == true);
        }

        /// <summary>
        /// The package's properties from the product chosen on the application tab.
        /// </summary>
        private Dictionary<string, string> ProductProperties()
        {
            var product = ApplicationWrapper.CurrentProductInfo;
            var properties = new Dictionary<string, string>
            {
                { "ProductName", product.Name },
                { "Manufacturer", product.Publisher },
                { "ProductCode", product.ProductCode },
                { "UpgradeCode", product.UpgradeCode },
                { "ProductVersion", product.DisplayVersion },
                { "ProductLanguage", product.Language }
            };
            return properties.Where(property => !string.IsNullOrEmpty(property.Value)).ToDictionary(property => property.Key, property => property.Value);
        }

        private static List<AppxArchitectureEnum> TargetArchitectures(AppXPackageProperties properties)
        {
            var architectures = new List<AppxArchitectureEnum>();
            if (properties.BuildX86) architectures.Add(AppxArchitectureEnum.x86);
            if (properties.BuildX64) architectures.Add(AppxArchitectureEnum.x64);
            if (properties.BuildArm) architectures.Add(AppxArchitectureEnum.arm);
            if (properties.BuildArm64) architectures.Add(AppxArchitectureEnum.arm64);
            if (properties.BuildNeutral) architectures.Add(AppxArchitectureEnum.neutral);
            return architectures;
        }

        /// <summary>
        /// The recent projects of the start screen and of the jump list, newest first.
        /// </summary>
        public void UpdateRecentProjectsList()
        {
            Helper.SetNewestPathOfDiffFileOnTop(GeneralConfiguration.DiffFileLocation);
            GeneralConfiguration.UpdateJumpList(System.Reflection.Assembly.GetEntryAssembly()?.Location);
        }

        /// <summary>
        /// Leaves the project for the start screen (asks to save unsaved changes).
        /// </summary>
        public void HomeScreen(object args)
        {
            if (!ConfirmLeave())
            {
                return;
            }
            Pools.Show(FormName.SelectMode);
            Pools.Close(FormName.CreateMSI);
        }

        public void VisibleChange(DependencyPropertyChangedEventArgs args)
        {
            if ((bool)args.NewValue)
            {
                RefreshTrees();
                OnPropertyChanged("IsEnabled");
                CheckForMsm();
            }
        }

        /// <summary>
        /// The editor's open: the project is looked up in the merge-module pools when the profile
        /// asks for it (ScanForMsm); MsmChecker sets CheckForMsmResetEventNewDesign when it ends,
        /// and without the scan it is set at once. Runs once per opened project.
        /// </summary>
        private void CheckForMsm()
        {
            if (msmCheckStarted)
            {
                return;
            }
            msmCheckStarted = true;
            var profile = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            if (profile == null || !profile.ScanForMsm)
            {
                CheckForMsmResetEventNewDesign.Set();
                return;
            }
            MsmChecker.CheckForMsm(() => Logger.Log(LogLevel.Info, "Merge modules found: " + string.Join(", ", MsmWrapper.MsmItems.Select(item => item.Name))));
        }

        /// <summary>
        /// The main window is closing: a running build is cancelled, unsaved changes saved on
        /// request; the start screen comes back.
        /// </summary>
        public void Closing(CancelEventArgs args)
        {
            if (!ConfirmLeave())
            {
                args.Cancel = true;
                return;
            }
            if (Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
            }
            Pools.Show(FormName.SelectMode);
        }

        private bool ConfirmLeave()
        {
            if (!DiffFile.IsChanged)
            {
                return true;
            }
            var answer = MessageBox.Show(Messages.GetText("SAVE_CHANGES"), Messages.GetText("APP_NAME"), MessageBoxButton.YesNoCancel);
            if (answer == MessageBoxResult.Yes)
            {
                SavePackage();
            }
            return answer != MessageBoxResult.Cancel;
        }

        #endregion
    }
}
