/*
 * Holds the main window's state around one open package. CurrentView wraps the opened Msi. Show
 * replaces it: it disposes the previous package, rebuilds the global lookup helper and
 * soft-validation config, then raises the flags derived from CurrentView. The constructor wires
 * the menu commands. Several of them enable themselves from MsiLoaded, and the gated ones pass
 * their parameter to IntegrityCheckerLauncher together with this view model. Opening, saving, undo
 * and redo call into the Msi and its UndoRedo and then refresh the view. Errors other than
 * OutOfMemoryException are logged and shown rather than thrown. Recent files are read from XML
 * when the instance is built and rewritten after each successful open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Serialization;
using Microsoft.Win32;
using Tordadex.MsiEditor.Helpers.SoftValidation;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Models;
using Tordadex.MsiEditor.Wpf.ViewModels.MvvmServices;
using Tordadex.MsiEditor.Wpf.ViewModels.MvvmServices.ViewServices;
using VALVINEX.Common.Configuration;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.UI.Core;
using VALVINEX.Common.Utils.IntegrityCheckSupport;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// The main window: the open package (CurrentView), the menu's commands, save, undo and redo.
    /// The jobs that 024's EditorLaunchTargets name run through the integrity gate.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by the Open, Compare and Save As dialogs.
        /// </summary>
        private const string PackageFilter = "Windows Installer files (*.msi;*.msm)|*.msi;*.msm|All files (*.*)|*.*";
        private MsiViewModel currentView;

        public MainWindowViewModel()
        {
            OpenFileCommand = new Command(OpenFileExecute);
            // A new package has no path, so no recent-file entry is added. CreateNewMsi reuses
            // this same command instance.
            CreateNewFileCommand = new Command(o => Show(Msi.CreateNew()));
            CreateNewMsi = CreateNewFileCommand;
            // A dismissed dialog returns null, and nothing is opened.
            OpenMsi = new Command(o => { var path = AskOpen(PackageFilter); if (path != null) OpenFile(path, null); });
            // Reopens the current package from its file path with the chosen transform, replacing
            // the current view.
            OpenTransform = new Command(o => { var path = AskOpen("Transforms (*.mst)|*.mst"); if (path != null) OpenFile(CurrentView.Msi.FilePath, path); }, o => MsiLoaded);
            // Reopens the package without a transform. It is enabled only while a transform is
            // applied.
            RemoveTransform = new Command(o => OpenFile(CurrentView.Msi.FilePath, null), o => MsiLoaded && CurrentView.Msi.TransformPath != null);
            // Passes false, so Save is enabled for any writable package, changed or not.
            SaveMsiCommand = new Command(async o => await SaveMsi(), o => CanSaveMsi(false));
            SaveMsiAs = new Command(o => SaveAs(), o => MsiLoaded);
            About = new Command(o => ViewServiceLocator.GetService<IViewService>().OpenDialog(new AboutWindowViewModel(), new StandardViewSettings { Width = 560, Height = 450 }));
            ExitProgram = new Command(o => GeneralConfigMainWindowClose());
            // Each of these reads Config, which loads the configuration anew on every access.
            EmailSupport = new Command(o => OpenLink("mailto:" + Config.SupportEmail));
            DownloadNewVersion = new Command(o => OpenLink(Config.ProductWebsiteUrl));
            OpenHelp = new Command(o => OpenLink(Config.HelpUrl));
            ImportReg = Gate(EditorLaunchTargets.ImportRegFileFromImportMenu);
            StartApp = Gate(EditorLaunchTargets.StartPackageAssistantFromMenu);
            PublishPackageMulticastCommand = Gate(EditorLaunchTargets.PublishToSccmFromMenu);
            CreatePatchAgainstMsi = Gate(EditorLaunchTargets.CreatePatchWizardFromMenu);
            // Unlike the other gated jobs, this one is enabled only while no package is loaded.
            GeneratePackageDocumentCommand = Gate(EditorLaunchTargets.GeneratePackageDocumentFromMenu, o => !MsiLoaded);
            ImportMSM = Gate(EditorLaunchTargets.ImportMergeModuleFromMenu);
            RenameSequence = Gate(EditorLaunchTargets.OpenActiveScriptingWindowFromMenu);
            // Undo and redo of the menu, both disabled while there is no view or nothing to undo
            // or redo.
            CancelExecutionCommand = new Command(o => Undo(), o => CanUndo());
            RepeatExecutionCommand = new Command(o => Redo(), o => CanRedo());
            OpenFindDialog = new Command(o => AskFindText(), o => MsiLoaded);
            // Find next passes false and Find previous passes true as the second argument. Both
            // need a text chosen earlier through the Find dialog.
            FindNext = new Command(o => CurrentView.TablesEditorViewModel.Find(FindText, false), o => MsiLoaded && !string.IsNullOrEmpty(FindText));
            FindPrevious = new Command(o => CurrentView.TablesEditorViewModel.Find(FindText, true), o => MsiLoaded && !string.IsNullOrEmpty(FindText));
            ClearValidationMessagesCommand = new Command(o => ClearValidationMessages(), o => MsiLoaded);
            CreateTransform = new Command(o => CreateFromTemplate());
            CompareMsis = new Command(o => CompareWith(AskOpen(PackageFilter)), o => MsiLoaded);
            // Importing needs a loaded package that is not read-only.
            ImportTables = new Command(o => ImportTableFiles(), o => OpenApplicationControlIsEnableted);
            OpenSummaryInformation = new Command(o => new UI.Tabs.Windows.SummaryInfoWindow { DataContext = CurrentView.Msi.SummaryInfo, Owner = Configuration.GeneralConfig.MainWindow }.ShowDialog(), o => MsiLoaded);
            // Its CanExecute is always false, so the three commands below stay disabled and share
            // one instance.
            var notAvailable = new Command(o => { }, o => false);
            ExportToMergeModule = CubExportCommand = ValidateCommand = notAvailable;
        }

        public MsiViewModel CurrentView
        {
            get { return currentView; }
            // The setter is private, and only Show assigns it.
            private set
            {
                currentView = value;
                OnPropertyChanged(nameof(CurrentView));
                // These flags all derive from CurrentView, so they are raised together with it.
                OnPropertyChanged(nameof(MsiLoaded));
                OnPropertyChanged(nameof(IsReadOnly));
                OnPropertyChanged(nameof(IsMergeModule));
                OnPropertyChanged(nameof(OpenApplicationControlIsEnableted));
            }
        }

        public bool MsiLoaded => CurrentView != null;

        public bool IsReadOnly => CurrentView != null && CurrentView.Msi.IsReadOnlyMode;

        /// <summary>
        /// A merge module is recognised by the presence of a ModuleSignature table. A missing table
        /// reads as null here.
        /// </summary>
        public bool IsMergeModule => CurrentView != null && CurrentView.Msi.Tables["ModuleSignature"] != null;

        public bool OpenApplicationControlIsEnableted => MsiLoaded && !IsReadOnly;

        /// <summary>The text Find next / Find previous look for (asked by Find).</summary>
        public string FindText { get; set; }

        /// <summary>Opens a package: a path, or an array of the package path and a transform path.</summary>
        public ICommand OpenFileCommand { get; }

        /// <summary>The packages opened last (newest first), kept in RecentFilesPath.</summary>
        public ObservableCollection<RecentFile> RecentFiles { get; } = new ObservableCollection<RecentFile>(LoadRecentFiles());

        /// <summary>Where the recent files are kept: MsiEditor\RecentFiles.xml in the user's local application data.</summary>
        public static string RecentFilesPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MsiEditor", "RecentFiles.xml");

        public ICommand CreateNewFileCommand { get; }

        public ICommand CreateNewMsi { get; }
        public ICommand CreateTransform { get; }
        public ICommand OpenMsi { get; }
        public ICommand OpenTransform { get; }
        public ICommand RemoveTransform { get; }
        public ICommand SaveMsiCommand { get; }
        public ICommand SaveMsiAs { get; }
        public ICommand CreatePatchAgainstMsi { get; }
        public ICommand GeneratePackageDocumentCommand { get; }
        public ICommand PublishPackageMulticastCommand { get; }
        public ICommand RenameSequence { get; }
        public ICommand CompareMsis { get; }
        public ICommand CancelExecutionCommand { get; }
        public ICommand RepeatExecutionCommand { get; }
        public ICommand OpenFindDialog { get; }
        public ICommand FindNext { get; }
        public ICommand FindPrevious { get; }
        public ICommand OpenSummaryInformation { get; }
        public ICommand ImportReg { get; }
        public ICommand ImportMSM { get; }
        public ICommand ImportTables { get; }
        public ICommand ExportToMergeModule { get; }
        public ICommand StartApp { get; }
        public ICommand CubExportCommand { get; }
        public ICommand ValidateCommand { get; }
        public ICommand ClearValidationMessagesCommand { get; }
        public ICommand EmailSupport { get; }
        public ICommand DownloadNewVersion { get; }
        public ICommand OpenHelp { get; }
        public ICommand About { get; }
        public ICommand ExitProgram { get; }

        /// <summary>
        /// Loaded again on each access, not cached.
        /// </summary>
        private static ICommonConfiguration Config => new CommonConfigLoader().LoadCommonConfiguration();

        /// <summary>
        /// On failure, the current view and the recent files are left untouched. On success, only
        /// the package path is recorded, not the transform.
        /// </summary>
        public void OpenFile(string path, string transformPath)
        {
            Logger.Log(LogLevel.Info, "[UserAction] Open package " + path + (transformPath == null ? string.Empty : " with " + transformPath));
            Msi msi;
            try
            {
                msi = Msi.Open(path, false, transformPath);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // OutOfMemoryException is excluded by the filter and propagates. Other errors end
                // up here.
                ShowError(ex, "The package could not be opened: ");
                return;
            }

            Show(msi);
            AddRecentFile(path);
        }

        public Task SaveMsi()
        {
            if (!CanSaveMsi(false))
                return Task.CompletedTask;
            try
            {
                CurrentView.Msi.Save();
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                ShowError(ex, "The package could not be saved: ");
                return Task.CompletedTask;
            }

            // Undo history is cleared only after a successful save, so undo cannot step back past
            // a save.
            CurrentView.UndoRedo.Clear();
            CurrentView.Refresh();
            return Task.CompletedTask;
        }

        /// <summary>A package is open and writable and, when asked, holds changes.</summary>
        public bool CanSaveMsi(bool checkMsiStateChanging)
        {
            // The close prompt passes true, so it asks only when there are changes. The Save
            // command passes false.
            return CurrentView != null && !CurrentView.Msi.IsReadOnlyMode && (!checkMsiStateChanging || CurrentView.Msi.IsChanged);
        }

        public bool CanUndo() => CurrentView != null && CurrentView.UndoRedo.CanUndo;

        public bool CanRedo() => CurrentView != null && CurrentView.UndoRedo.CanRedo;

        public void Undo()
        {
            if (!CanUndo())
                return;
            CurrentView.UndoRedo.Undo();
            // Refreshes the view so it shows the rows as they are after the undo.
            CurrentView.Refresh();
        }

        public void Redo()
        {
            if (!CanRedo())
                return;
            CurrentView.UndoRedo.Redo();
            CurrentView.Refresh();
        }

        /// <summary>Asks whether to save unsaved changes; true when the window may close.</summary>
        public async Task<bool> ProceedCloseWindow()
        {
            // The prompt appears only for a writable, changed package, and answering No skips
            // saving. SaveMsi reports its own errors, so the package is disposed and true is
            // returned even when the save did not succeed.
            if (CanSaveMsi(true) && ValvinexMessageBox.Show("MSI Editor", "Save changes to " + CurrentView.Title + "?",
                    ValvinexMessageBoxButtons.YesNo, ValvinexMessageBoxImage.Question) == ValvinexMessageBoxResult.Yes)
            {
                await SaveMsi();
            }

            // CurrentView keeps pointing at the disposed package after this.
            CurrentView?.Msi.Dispose();
            return true;
        }

        private void OpenFileExecute(object parameter)
        {
            // An array carries the package path and, optionally, a transform path. Parameters of
            // any other type are ignored.
            if (parameter is string[] paths)
                OpenFile(paths[0], paths.Length > 1 ? paths[1] : null);
            else if (parameter is string path)
                OpenFile(path, null);
        }

        private void Show(Msi msi)
        {
            // The old package is disposed before the new view is built.
            CurrentView?.Msi.Dispose();
            GeneralContext.LookupHelper = new LookupHelper(msi);
            // Depends on the LookupHelper assigned on the line above, so these two lines must stay
            // in this order.
            GeneralContext.SoftValidationConfig = new SoftValidationConfig(Configuration.GeneralConfig.SoftValidationConfigXmlPath, GeneralContext.LookupHelper);
            // Assigned last, so the change notifications fire only once the globals point at the
            // new package.
            CurrentView = new MsiViewModel(msi);
        }

        private void SaveAs()
        {
            var dialog = new SaveFileDialog { Filter = PackageFilter, FileName = System.IO.Path.GetFileName(CurrentView.Msi.FilePath) };
            if (dialog.ShowDialog() != true)
                return;
            try
            {
                CurrentView.Msi.SaveAs(dialog.FileName);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                ShowError(ex, "The package could not be saved: ");
                return;
            }

            // Reopening the saved copy makes the view track the new path and adds that path to the
            // recent files.
            OpenFile(dialog.FileName, null);
        }

        private static string AskOpen(string filter)
        {
            var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private void AddRecentFile(string path)
        {
            // Paths are matched case-insensitively. A path not yet listed gets a new entry.
            var entry = RecentFiles.FirstOrDefault(f => string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase)) ?? new RecentFile { FilePath = path };
            // Incremented on every open of the same path.
            entry.ExecutionCalculator++;
            RecentFiles.Remove(entry);
            RecentFiles.Insert(0, entry);
            // Keeps at most 10 entries. For example, an 11th insertion drops the oldest entry at
            // the end.
            while (RecentFiles.Count > 10)
                RecentFiles.RemoveAt(RecentFiles.Count - 1);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RecentFilesPath));
                using (var stream = File.Create(RecentFilesPath))
                    new XmlSerializer(typeof(List<RecentFile>)).Serialize(stream, RecentFiles.ToList());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Log(LogLevel.Warning, ex, "Could not keep the recent files in " + RecentFilesPath);
            }
        }

        private static List<RecentFile> LoadRecentFiles()
        {
            try
            {
                using (var stream = File.OpenRead(RecentFilesPath))
                    return (List<RecentFile>)new XmlSerializer(typeof(List<RecentFile>)).Deserialize(stream);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                return new List<RecentFile>();
            }
        }

        /// <summary>Opens a copy of the chosen template (Templates\*.msi) as a new package (Save As gives it its place).</summary>
        private void CreateFromTemplate()
        {
            var templates = new SelectTemplateViewModel();
            if (new UI.Windows.SelectTemplateView(templates) { Owner = Configuration.GeneralConfig.MainWindow }.ShowDialog() != true || templates.SelectedTemplate == null)
                return;
            // A fresh GUID folder for each call, so copies never collide and the template itself
            // is never opened for editing.
            var folder = Path.Combine(Path.GetTempPath(), "MsiEditor", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "New.msi");
            File.Copy(Path.Combine(templates.Folder, templates.SelectedTemplate), path);
            Show(Msi.Open(path));
        }

        /// <summary>Shows how another package differs from the open one (its saved state against the open one's current rows).</summary>
        private void CompareWith(string path)
        {
            if (path == null)
                return;
            List<string> lines;
            // The other package is disposed right after the comparison, and the report lines are
            // taken before that.
            using (var other = Msi.Open(path, true))
                lines = MsiComparer.Compare(CurrentView.Msi, other);
            // FindRequest is reused only as the text holder that the editor window binds to.
            var report = new FindRequest { Value = lines.Count == 0 ? "The packages do not differ." : string.Join(Environment.NewLine, lines) };
            new UI.Windows.StringValueEditorWindow { DataContext = report, Title = "Compare with " + Path.GetFileName(path), Owner = Configuration.GeneralConfig.MainWindow }.ShowDialog();
        }

        /// <summary>Imports the chosen .idt files into the package (tables added, rows added or replaced by key; written by Save).</summary>
        private void ImportTableFiles()
        {
            var dialog = new OpenFileDialog { Filter = "Table files (*.idt)|*.idt", Multiselect = true, CheckFileExists = true };
            if (dialog.ShowDialog() != true)
                return;
            // Multiselect lets several .idt files be imported in one call, followed by a single
            // refresh.
            CurrentView.Msi.ImportTables(dialog.FileNames);
            CurrentView.Refresh();
        }

        /// <summary>Takes the validation marks (ICE errors and warnings, soft validation) off every cell.</summary>
        private void ClearValidationMessages()
        {
            // Walks every row of every table and clears all three kinds of mark in each column,
            // then refreshes once.
            foreach (var row in CurrentView.Msi.Tables.SelectMany(t => t.Rows))
            {
                foreach (var column in row.Table.Columns)
                {
                    row.SetIceValidationError(column.ColumnName, false, null);
                    row.SetIceValidationWarning(column.ColumnName, false, null);
                    row.SetSoftValidationError(column.ColumnName, false);
                }
            }

            CurrentView.Refresh();
        }

        /// <summary>Asks for the text to find, then finds its first row after the selected one (the tables tab shows it).</summary>
        private void AskFindText()
        {
            // The dialog opens prefilled with the last search. Cancelling, or leaving it empty,
            // keeps the old FindText.
            var request = new FindRequest { Value = FindText };
            var dialog = new UI.Windows.StringValueEditorWindow { DataContext = request, Title = "Find", Owner = Configuration.GeneralConfig.MainWindow };
            if (dialog.ShowDialog() != true || string.IsNullOrEmpty(request.Value))
                return;
            FindText = request.Value;
            // Switches to the tables tab before searching, so a found row is visible.
            CurrentView.SelectedTab = CurrentView.TablesEditorViewModel;
            if (!CurrentView.TablesEditorViewModel.Find(FindText, false))
                ValvinexMessageBox.Show("Find", "\"" + FindText + "\" was not found.");
        }

        /// <summary>The text the find dialog edits (and the compare report shows).</summary>
        public class FindRequest
        {
            public string Value { get; set; }
        }

        /// <summary>A job of the integrity gate, executable while a package is loaded, or when canExecute says (as the menu enables it).</summary>
        private ICommand Gate(EditorLaunchTargets target, Predicate<object> canExecute = null)
        {
            // The command parameter is wrapped in a one-element array. Without canExecute, the job
            // is enabled while a package is loaded.
            return new Command(o => IntegrityCheckerLauncher.InvokeEditorStoredCode(target, this, new[] { o }), canExecute ?? (o => MsiLoaded));
        }

        private static void ShowError(Exception ex, string message)
        {
            Logger.Log(LogLevel.Error, ex, message);
            // The user sees the prefix followed by the exception's message. The log gets the full
            // exception.
            ValvinexMessageBox.Show("MSI Editor", message + ex.Message, ValvinexMessageBoxImage.Error);
        }

        private static void OpenLink(string url)
        {
            // An empty or missing configured address opens nothing.
            if (string.IsNullOrEmpty(url))
                return;
            try
            {
                // Shell execution lets mailto and web addresses open in their default handler.
                // Process.Start can return null when no new process starts, so Close is guarded,
                // and it only releases the process handle.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Close();
            }
            catch (Exception ex)
            {
                // Any failure to open the address is only logged as a warning.
                Logger.Log(LogLevel.Warning, ex, "Could not open " + url);
            }
        }

        private static void GeneralConfigMainWindowClose()
        {
            // Nothing happens when no main window is registered.
            Configuration.GeneralConfig.MainWindow?.Close();
        }
    }
}
