/*
 * Drives the start screen's choices: open an .mgp or .appv project (from a file dialog, the recent
 * list or a given path), create a blank .mgp from a template, start a snapshot or installation
 * capture, compare snapshots, or launch one of two wizards. Most actions follow one path: claim
 * the project through GeneralConfiguration.TrySetDiffFileMutex, record the chosen file in
 * GeneralConfiguration, show the target form through Pools and hide the SelectMode form, then
 * refresh recent-project and snapshot lists. Some commands do not run their work directly but go
 * through IntegrityCheckerLauncher.InvokeGeneratorStoredCode with a launch target and this
 * wrapper. State is shared through static GeneralConfiguration, SnapshotConfiguration and
 * ExternalSnapshotTool settings and through other wrappers fetched from Pools.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using MSIGeneratorWPF.Collections;
using Microsoft.Win32;
using VALVINEX.Common.Logging;
using VALVINEX.Common.UI.LicenseCheck;
using VALVINEX.Common.Utils.IntegrityCheckSupport;
using MSIGeneratorWPF.Licensing;
using MSIGeneratorWPF.UI.Wizards;
using System.ComponentModel;
using MSIGeneratorWPF.UI.Wizards.CaptureInstallationModels;
using MSIGeneratorWPF.UI.Wizards.CaptureSupport;
using ZetaLongPaths;
using MSIGeneratorWPF.Utils;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using System.Security.AccessControl;
using System.Security.Principal;
using MSIGeneratorWPF.Configurations;
using BusinessLayer.Common.Configurations;
using VALVINEX.Common.UI.Core;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// View model for the SelectMode form; it reads and writes global configuration and hands off
    /// to the CreateMSI, InstallationMonitoring and WaitingForUserAction forms.
    /// </summary>
    public class SelectModeWrapper : BasicWrapper
    {
        /// <summary>
        /// Text shown in the info panel; MsiGeneratorInfo replaces it, and the setter raises change
        /// notification only when the value differs.
        /// </summary>
        private string info = "MsiGeneratorInfo";
        /// <summary>
        /// Starts empty and is replaced as a whole by UpdateSnapList results, so bindings see a new
        /// collection through the SnapShotList setter rather than item changes.
        /// </summary>
        private DispatchedObservableCollection<ZlpFileInfo> snapShotList = new DispatchedObservableCollection<ZlpFileInfo>();
        /// <summary>
        /// Cleared when a capture or snapshot command starts and set again by VisibleChange or when
        /// no first snapshot exists.
        /// </summary>
        private bool isButtonsEnabled = true;
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public bool IsButtonsEnabled
        {
            get { return isButtonsEnabled; }
            set
            {
                isButtonsEnabled = value;
                OnPropertyChanged("IsButtonsEnabled");
            }
        }

        private ICommand downLoadNewVersionCommand;
        private ICommand msiGeneratorInfoCommand;
        private ICommand selectModeNewFormIsLoadedCommand;
        private ICommand closePoolCommand;
        private ICommand editAppVCommand;
        private ICommand editMgpCommand;
        private ICommand createSnapshotCommand;
        private ICommand compareSnapshotsCommand;
        private ICommand openRecentProjectCommand;
        private ICommand createNewMgpCommand;
        private ICommand monitoringCreatePackageCommand;
        private ICommand shveyaCommand;
        private ICommand snapshotCommand;
        private ICommand createProjectWithWizardCommand;
        /// <summary>
        /// Each command property builds its BaseCommand on first access and reuses it afterwards,
        /// so a binding always gets the same instance.
        /// </summary>
        public ICommand SelectModeNewFormIsLoadedCommand =>
            selectModeNewFormIsLoadedCommand ?? (selectModeNewFormIsLoadedCommand = new BaseCommand(SelectModeNewFormIsLoaded));

        public ICommand DownLoadNewVersionCommand
        {
            get { return downLoadNewVersionCommand ?? (downLoadNewVersionCommand = new BaseCommand(DownLoadNewVersion)); }
        }

        public ICommand ClosePoolCommand
        {
            get { return closePoolCommand ?? (closePoolCommand = new BaseCommand(ClosePool)); }
        }
        public ICommand MsiGeneratorInfoCommand
        {
            get { return msiGeneratorInfoCommand ?? (msiGeneratorInfoCommand = new BaseCommand(MsiGeneratorInfo)); }
        }

        public ICommand ShveyaCommand => shveyaCommand ?? (shveyaCommand = new BaseCommand(ShveyaCommandExecute));

        /// <summary>
        /// Runs through IntegrityCheckerLauncher with the ShveyaWrapper target and this wrapper; it
        /// does not call SveyaShyet itself.
        /// </summary>
        private void ShveyaCommandExecute(object args)
        {
            VALVINEX.Common.Utils.IntegrityCheckSupport.IntegrityCheckerLauncher.InvokeGeneratorStoredCode(GeneratorLaunchTargets.ShveyaWrapper, this);
        }

        /// <summary>
        /// Opens the tailoring wizard as a modal dialog owned by the main window, but only after
        /// the runtime license check passes.
        /// </summary>
        public void SveyaShyet()
        {
            LicenseCheckModel licenseCheckModel =
                new LicenseCheckModel(TordadexLicense.LicenseCheckService,
                    AboutWindowViewModelImplementation.CreateAboutFormParameters());

            // A failed license check ends the method here with no wizard shown and nothing logged
            // by this method.
            if (!licenseCheckModel.CheckLicenseRuntime())
            {
                return;
            }
            var vm = new TailoringWizard();
            var wizard = new WizardWindowCore();
            wizard.DataContext = vm;
            wizard.Owner = Application.Current.MainWindow;

            Logger.Log(LogLevel.INFO, "[UserAction] Starting tailoring wizard");
            wizard.ShowDialog();
        }

        public ICommand EditMgpCommand
        {
            // Passes true so the open dialog filters to .mgp only; EditAppVCommand passes false
            // for .appv only.
            get { return editMgpCommand ?? (editMgpCommand = new BaseCommand(args => OpenPackage(true))); }
        }

        public ICommand EditAppVCommand
        {
            get { return editAppVCommand ?? (editAppVCommand = new BaseCommand(args => OpenPackage(false))); }
        }

        public ICommand CreateSnapshotCommand
        {
            get { return createSnapshotCommand ?? (createSnapshotCommand = new BaseCommand(CreateSnapshot)); }
        }

        public ICommand CompareSnapshotsCommand
        {
            get { return compareSnapshotsCommand ?? (compareSnapshotsCommand = new BaseCommand(CompareSnapshots)); }
        }

        /// <summary>
        /// Both values are read from GeneralConfiguration on every get; this class raises no change
        /// notification for them.
        /// </summary>
        public string NewVersionString => GeneralConfiguration.NewVersionString;
        public bool IsNewVersionAvailable => GeneralConfiguration.IsNewVersionAvailable;

        public DispatchedObservableCollection<ZlpFileInfo> SnapShotList
        {
            get { return snapShotList; }
            set
            {
                snapShotList = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SnapShotList"));
            }
        }

        public string Info
        {
            get { return info; }
            set
            {
                if (value != info)
                {
                    info = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Info"));
                }
            }
        }

        /// <summary>
        /// Backed by GeneralConfiguration and saved to the per-user config on each real change, so
        /// the panel state persists between runs.
        /// </summary>
        public bool IsExpandedInfoPanel
        {
            get { return GeneralConfiguration.IsExpandedInfoPanel; }
            set
            {
                if (value != GeneralConfiguration.IsExpandedInfoPanel)
                {
                    GeneralConfiguration.IsExpandedInfoPanel = value;
                    GeneralConfiguration.SavePerUserConfig();
                    OnPropertyChanged("IsExpandedInfoPanel");
                }
            }
        }

        /// <summary>
        /// Opens a project by path without a dialog. If the mutex cannot be taken, the SelectMode
        /// form is shown again before the message, then the method stops without touching
        /// DiffFileLocation.
        /// </summary>
        public void EditPackage(string msiGenProjectPath)
        {
            if (!GeneralConfiguration.TrySetDiffFileMutex(msiGenProjectPath))
            {
                Logger.Log(LogLevel.WARN, Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath);
                Pools.Show(FormName.SelectMode);
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"),
                    string.Format(Messages.GetText("FILE_IS_OPENED"), msiGenProjectPath));
                return;
            }

            // Clears the run-once key before switching forms, as every open and capture entry
            // point in this class does.
            CaptureInstallationRestartHelper.RemoveRunOnceKey();

            GeneralConfiguration.DiffFileLocation = msiGenProjectPath;

            Pools.Show(FormName.CreateMSI);
            Pools.Forms[FormName.SelectMode].Hide();

            UpdateDataAfterOpenCreateMsiForm(msiGenProjectPath);
        }

        /// <summary>
        /// Buttons are re-enabled on every visibility change, shown or hidden, undoing the disable
        /// done by the capture commands; the rest runs only when the form becomes visible.
        /// </summary>
        public void VisibleChange(DependencyPropertyChangedEventArgs args)
        {
            IsButtonsEnabled = true;

            if (!(bool)args.NewValue) return;

            // Clears previous snapshot progress and rebuilds the snapshot list so the screen
            // reflects files that exist now.
            SnapshotConfiguration.ProgressState.Reset();
            SnapShotList = UpdateSnapList();
            GeneralConfiguration.FillPackageTypeInWaitingForUserForm = false;
        }

        /// <summary>
        /// When an earlier open failed with access denied, reports the path once, clears the flag
        /// so a later load does not repeat it, and reopens the file dialog with null so both
        /// project types are offered.
        /// </summary>
        private void SelectModeNewFormIsLoaded(object args)
        {
            if (GeneralConfiguration.IsAccessDenied)
            {
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FailedToOpenFile"), $"{Messages.GetText("FailedToOpenFile")}: {GeneralConfiguration.PathToFileIsAccessDenied}");
                GeneralConfiguration.IsAccessDenied = false;
                OpenPackage(null);
            }
        }

        private void ClosePool(object args)
        {
            // A busy background worker is asked to cancel and SnapshotMaker's cancel event is
            // signalled before the pools close.
            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
                SnapshotMaker.ResetEventCancelled.Set();
            }

            Pools.Close();
        }

        private void MsiGeneratorInfo(object args)
        {
            // Non-string arguments, including null, leave Info unchanged.
            string info = args as string;

            if (info != null)
            {
                Info = info;
            }
        }

        /// <summary>
        /// The one-element array carries isMgp, the same value LoadPackage takes; the call itself
        /// goes through IntegrityCheckerLauncher with the OpenPackage target.
        /// </summary>
        private void OpenPackage(bool? isMgp)
        {
            object[] parameters = new object[] { isMgp };
            IntegrityCheckerLauncher.InvokeGeneratorStoredCode(GeneratorLaunchTargets.OpenPackage, this, parameters);
        }

        /// <summary>
        /// Shows the project file dialog and opens the chosen file in the CreateMSI form. isMgp
        /// true gives "*.mgp", false gives "*.appv", null gives "*.appv; *.mgp".
        /// </summary>
        public void LoadPackage(bool? isMgp)
        {
            CaptureInstallationRestartHelper.RemoveRunOnceKey();

            // The dialog starts in the last opened project location, or in PackageFolder when none
            // is recorded.
            OpenFileDialog selectFileDialog = new OpenFileDialog
            {
                Filter = isMgp != null ? Messages.GetText("PROJECT_FILES") + "|*" + (isMgp.Value ? ".mgp" : ".appv") :
                    Messages.GetText("PROJECT_FILES") + "|*.appv; *.mgp",
                CheckFileExists = true,
                InitialDirectory = string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation)
                    ? GeneralConfiguration.PackageFolder
                    : GeneralConfiguration.DiffFileLocation
            };

            // ShowDialog returns a nullable bool; only an explicit true (OK) proceeds, so
            // cancelling does nothing.
            if (selectFileDialog.ShowDialog() == true)
            {
                Logger.Log(LogLevel.INFO, "[UserAction] Opening project " + selectFileDialog.FileName);

                using (new OverrideCursor(Cursors.Wait))
                {
                    var msiGenProject = selectFileDialog.FileName;

                    // Taking the mutex fails when the project is already opened; the method then
                    // warns and returns with the SelectMode form still visible.
                    if (!GeneralConfiguration.TrySetDiffFileMutex(msiGenProject))
                    {
                        Logger.Log(LogLevel.WARN, Messages.GetText("FILE_IS_OPENED"), msiGenProject);
                        MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"),
                            string.Format(Messages.GetText("FILE_IS_OPENED"), msiGenProject));
                        return;
                    }

                    //Определение формы для создания пакета из файла MGP или APPV
                    if (selectFileDialog.FileName.EndsWith(".appv", StringComparison.OrdinalIgnoreCase))
                    {
                        GeneralConfiguration.AppvFileLocation = selectFileDialog.FileName;
                        GeneralConfiguration.DiffFileLocation = null;
                    }
                    else
                    {
                        GeneralConfiguration.AppvFileLocation = null;
                        GeneralConfiguration.DiffFileLocation = selectFileDialog.FileName;
                    }

                    Pools.Show(FormName.CreateMSI);
                    Pools.Forms[FormName.SelectMode].Hide();

                    UpdateDataAfterOpenCreateMsiForm(selectFileDialog.FileName);

                    // A missing CreateMSI wrapper skips only the recent-projects refresh; the form
                    // switch has already happened.
                    var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;

                    if (createMsiWrapper == null)
                    {
                        return;
                    }

                    createMsiWrapper.UpdateRecentProjectsList();
                }
            }
        }

        /// <summary>
        /// Shared tail of the open paths: resets the CreateMSI wrapper to its home screen when
        /// GeneralConfiguration flags a problem with that form, moves the path to the top of the
        /// recent list, and rebuilds the snapshot list.
        /// </summary>
        private void UpdateDataAfterOpenCreateMsiForm(string pathToFile)
        {
            if (GeneralConfiguration.CreateMsiNewFormHasProblem)
            {
                var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;

                createMsiWrapper?.HomeScreen(null);
            }

            Helper.SetNewestPathOfDiffFileOnTop(pathToFile);

            SnapShotList = UpdateSnapList();
        }

        /// <summary>
        /// Wraps the command argument in a one-element array and runs the CreateSnapshot target
        /// through IntegrityCheckerLauncher.
        /// </summary>
        private void CreateSnapshot(object args)
        {
            object[] parameters = new object[] { args };
            IntegrityCheckerLauncher.InvokeGeneratorStoredCode(GeneratorLaunchTargets.CreateSnapshot, this, parameters);
        }

        /// <summary>
        /// Starts a snapshot capture into the tracer snapshot folder. For a default name "Snap1"
        /// the path becomes "&lt;SnapShotFolderSysTracer&gt;\Snap1.mgsn", and that path is stored
        /// as the last saved tracer snapshot.
        /// </summary>
        public void CaptureInstallation(object args)
        {
            CaptureInstallationRestartHelper.RemoveRunOnceKey();

            GeneralConfiguration.ProccesStartTime = DateTime.Now;
            string snapshotPath = SnapshotConfiguration.SnapShotFolderSysTracer; //не SnapShotFolder!
            GeneralConfiguration.PackageName = Helper.GetDefaultSnapshotName();
            snapshotPath = ZlpPathHelper.Combine(snapshotPath, GeneralConfiguration.PackageName + ".mgsn");

            Logger.Log(LogLevel.INFO, "[UserAction] Creating snapshot " + snapshotPath);

            GeneralConfiguration.LastSysTracerSavedSnapshotPath = snapshotPath;

            // If the InstallationMonitoring wrapper is missing, the method returns with
            // PackageName, the start time and the saved path already updated, and no form switch.
            var installationMonitoringWrapper =
                Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;

            if (installationMonitoringWrapper == null)
            {
                return;
            }

            GeneralConfiguration.IsSysTracer = true;

            installationMonitoringWrapper.IsSnapShotComplited = false;

            installationMonitoringWrapper.ValidatePackageName();

            // Snapshot is taken to the full .mgsn file path with false as the last argument;
            // FirstSnapshotPrepareStart passes the folder and true instead.
            new SnapshotFacade(installationMonitoringWrapper).CreateSnapshot(snapshotPath,
                1, false);
            Pools.Show(FormName.InstallationMonitoring);
            Pools.Forms[FormName.SelectMode].Hide();
        }

        /// <summary>
        /// Only sets tracer mode and moves to the WaitingForUserAction form; no snapshot work
        /// starts here.
        /// </summary>
        private void CompareSnapshots(object args)
        {
            CaptureInstallationRestartHelper.RemoveRunOnceKey();

            GeneralConfiguration.IsSysTracer = true;

            Pools.Show(FormName.WaitingForUserAction);
            Pools.Forms[FormName.SelectMode].Hide();
        }

        private void DownLoadNewVersion(object args)
        {
            ShowUrl(GeneralConfiguration.DownloadProductUrl);
        }

        public ICommand OpenRecentProjectCommand
        {
            get { return openRecentProjectCommand ?? (openRecentProjectCommand = new BaseCommand(OpenRecentProject)); }
        }

        private void OpenRecentProject(object args)
        {
            object[] parameters = new object[] { args };
            IntegrityCheckerLauncher.InvokeGeneratorStoredCode(GeneratorLaunchTargets.OpenRecentProject, this, parameters);
        }

        /// <summary>
        /// Opens a recent project by path. Non-string or empty arguments are ignored, a missing
        /// file shows a not-found message, and a project already opened elsewhere shows a warning;
        /// both failures rebuild the snapshot list before returning.
        /// </summary>
        public void LoadProjectFromDisk(object args)
        {
            var pathToFile = args as string;

            if (pathToFile == null)
            { return; }

            if (pathToFile.IsNullOrEmpry())
            { return; }

            Logger.Log(LogLevel.INFO, "[UserAction] Opening recent project " + pathToFile);

            //Определение формы для создания пакета из файла MGP или APPV
            if (pathToFile.EndsWith(".appv", StringComparison.OrdinalIgnoreCase))
            {
                GeneralConfiguration.AppvFileLocation = pathToFile;
                GeneralConfiguration.DiffFileLocation = null;
            }
            else
            {
                GeneralConfiguration.AppvFileLocation = null;
                GeneralConfiguration.DiffFileLocation = pathToFile;
            }

            // The existence check runs after the location fields are assigned, so on this failure
            // they still name the missing path.
            if (!ZlpIOHelper.FileExists(pathToFile))
            {
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), Messages.GetText("ProjectFileNotFoundText"));
                SnapShotList = UpdateSnapList();
                return;
            }

            using (new OverrideCursor(Cursors.Wait))
            {
                if (!GeneralConfiguration.TrySetDiffFileMutex(pathToFile))
                {
                    Logger.Log(LogLevel.WARN, Messages.GetText("FILE_IS_OPENED"), pathToFile);
                    MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"),
                        string.Format(Messages.GetText("FILE_IS_OPENED"), pathToFile));
                    SnapShotList = UpdateSnapList();
                    return;
                }

                Pools.Show(FormName.CreateMSI);
                Pools.Forms[FormName.SelectMode].Hide();

                UpdateDataAfterOpenCreateMsiForm(pathToFile);

                var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;

                createMsiWrapper?.UpdateRecentProjectsList();
            }
        }
        /// <summary>
        /// Builds the list for the snapshot view from the semicolon-separated LastTenSnaps setting,
        /// dropping paths that no longer exist and reversing the rest. For "a;b;c" with b missing
        /// the result is null, the fixed entry, c, a. The first two entries are always present, so
        /// the list never has fewer than two items.
        /// </summary>
        private static DispatchedObservableCollection<ZlpFileInfo> UpdateSnapList()
        {
            var snapshots = GeneralConfiguration.LastTenSnaps.Split(';')
                .Where(ZlpIOHelper.FileExists).Select(path => new ZlpFileInfo(path)).ToList();

            snapshots.Reverse();

            // This entry is built from a fixed string rather than a snapshot path and always sits
            // at index 1.
            ZlpFileInfo temp = new ZlpFileInfo("A7340B57-395A-426B-AEFA-C8E66EBD106F");
            snapshots.Insert(0, temp);

            // Inserted last, so null ends up at index 0 ahead of the fixed entry.
            snapshots.Insert(0, null);
            return new DispatchedObservableCollection<ZlpFileInfo>(snapshots);
        }

        public ICommand CreateNewMgpCommand
        {
            get { return createNewMgpCommand ?? (createNewMgpCommand = new BaseCommand(CreateNewMgp)); }
        }
        /// <summary>
        /// Creates a blank project: proposes a name not yet used in PackageFolder (falling back to
        /// "diffFile" when the reset leaves it empty), asks the user to confirm it, copies the
        /// template into a new folder, then opens it in the CreateMSI form and saves it.
        /// </summary>
        private void CreateNewMgp(object param)
        {
            GeneralConfiguration.ResetPackageName();

            if (string.IsNullOrEmpty(GeneralConfiguration.PackageName))
                GeneralConfiguration.PackageName = "diffFile";

            GeneralConfiguration.IsShowPackageNameWarning = true;
            GeneralConfiguration.PackageName =
                Helper.DefaultNotExistingName(GeneralConfiguration.PackageFolder,
                GeneralConfiguration.PackageName);

            // Both patterns go to the input dialog: "^.+$" matches any name with at least one
            // character, and the second matches any of < > : " / \ | ? *.
            var res = MsgBoxWPFWrapper.ShowMessage(
                Messages.GetText("CREATE_MGP_TITLE"),
                Messages.GetText("CREATE_MGP_TEXT"),
                true,
                true,
                new Regex("^.+$",
                    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
                Messages.GetText("WarningToolTipAutomaticaly"),
                new Regex("[<>:\"/\\\\\\|\\?\\*]",
                    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
                Messages.GetText("ProjectPathWarning"),
                textBtnOk: Messages.GetText("MessageBtnCreate"),
                defaultValue: GeneralConfiguration.PackageName);

            if (res.ButtonClicked == MessageBoxResult.OK)
            {
                // For the name "MyApp" the project is created at
                // "<PackageFolder>\MyApp\MyApp.mgp".
                string diffFileName = $"{res.Text}{".mgp"}";
                Logger.Log(LogLevel.INFO, "[UserAction] Creating blank project " + diffFileName);
                string folderPath = ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, res.Text);
                string path = ZlpPathHelper.Combine(folderPath, diffFileName);
                string sampleMgpPath = GeneralConfiguration.NewMgpTemplatePath;

                // An existing folder with that name stops creation, so the template copy, which
                // overwrites, is never aimed at an existing project folder.
                if (ZlpIOHelper.DirectoryExists(folderPath))
                {
                    MsgBoxWPFWrapper.ShowMessage(Messages.GetText("INVALID_PROJECT_TITLE"),
                        Messages.GetText("INVALID_PROJECT_TEXT"));
                    return;
                }
                // Failures creating the folder or copying the template are logged and reported
                // with the folder path, and nothing is opened.
                try
                {
                    ZlpIOHelper.CreateDirectory(folderPath);
                    ZlpIOHelper.CopyFile(sampleMgpPath, path, true);
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.ERROR, e, "Can't create blank project");
                    MsgBoxWPFWrapper.ShowMessage("Can't create project!", $"Please check your permissions to folder: '{folderPath}'.");
                    return;
                }

                using (new OverrideCursor(Cursors.Wait))
                {
                    string diffFileLocation = path;

                    if (!GeneralConfiguration.TrySetDiffFileMutex(diffFileLocation))
                    {
                        Logger.Log(LogLevel.WARN, Messages.GetText("FILE_IS_OPENED"), diffFileLocation);
                        MsgBoxWPFWrapper.ShowMessage(Messages.GetText("FILE_IS_OPENED_TITLE"),
                            string.Format(Messages.GetText("FILE_IS_OPENED"), diffFileLocation));
                        return;
                    }

                    GeneralConfiguration.DiffFileLocation = diffFileLocation;

                    // This path does not call UpdateDataAfterOpenCreateMsiForm, so the snapshot
                    // list is not rebuilt and the CreateMSI home-screen reset is not applied here.
                    Pools.Show(FormName.CreateMSI);
                    Pools.Forms[FormName.SelectMode].Hide();

                    Helper.SetNewestPathOfDiffFileOnTop(path);

                    var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;

                    // Reloads the template summary info using the profile values, then runs the
                    // save command so the new project is written through the CreateMSI form.
                    if (createMsiWrapper != null)
                    {
                        createMsiWrapper.UpdateRecentProjectsList();
                        createMsiWrapper.ApplicationWrapper.ReloadTemplateSummaryInfo(useProfileSummaryInfo: true);
                        createMsiWrapper.SavePackageCommand.Execute(null);
                    }
                }
            }
        }

        public ICommand MonitoringCreatePackageCommand
        {
            get { return monitoringCreatePackageCommand ?? (monitoringCreatePackageCommand = new BaseCommand(ExecuteMonitoringCreatePackageCommand)); }
        }

        private void ExecuteMonitoringCreatePackageCommand(object args)
        {
            MonitoringCommandExecute("Monitoring");
        }
        /// <summary>
        /// Starts an installation capture. The argument must parse as a PackagingMethodEnum name,
        /// or NotSupportedException is thrown; "Monitoring" is the value passed by the command.
        /// </summary>
        private void MonitoringCommandExecute(object args)
        {
            IsButtonsEnabled = false;

            ExternalSnapshotTool.PackagingMethodEnum packagingMethod;
            if (args is null || !Enum.TryParse(args.ToString(), out packagingMethod))
                throw new NotSupportedException("Not supported pacjaging method " + args);

            Logger.Log(LogLevel.INFO, $"[UserAction] Capturing Installation {args}");

            ExternalSnapshotTool.PackagingMethod = packagingMethod;

            GeneralConfiguration.IsSysTracer = false;
            Mouse.OverrideCursor = Cursors.Wait;

            // The snapshot folder is created if missing, then the capture files listed by
            // CapturingHelper are deleted from it so an earlier run's output is not reused.
            if (!ZlpIOHelper.DirectoryExists(SnapshotConfiguration.SnapShotFolder))
                ZlpIOHelper.CreateDirectory(SnapshotConfiguration.SnapShotFolder);

            foreach (var file in CapturingHelper.Files)
                Helper.DeleteFile(ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, file));

            SnapshotConfiguration.ResetScannedResourceList();
            FirstSnapshotPrepareStart();

            // Reapplied after FirstSnapshotPrepareStart, whose own wait-cursor scope ends inside
            // it, so the wait cursor is in force on return.
            Mouse.OverrideCursor = Cursors.Wait;
            SetMonitoringStarted(true);
        }

        /// <summary>
        /// Does nothing when the WaitingForUserAction wrapper is not in Pools.
        /// </summary>
        private void SetMonitoringStarted(bool value)
        {
            var waitingForUserActionWrapper = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;

            if (waitingForUserActionWrapper != null)
            {
                waitingForUserActionWrapper.MonitoringWrapper.IsMonitoringStarted = value;
            }
        }

        /// <summary>
        /// CapturingHelper preparation runs before the wrapper lookup, so it happens even when the
        /// InstallationMonitoring wrapper is missing and no snapshot is started.
        /// </summary>
        private void FirstSnapshotPrepareStart()
        {
            CapturingHelper.FirstSnapshotPrepareStart(true);

            var installationMonitoringWrapper =
               Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;

            if (installationMonitoringWrapper == null)
            {
                return;
            }

            using (new OverrideCursor(Cursors.Wait))
            {
                GeneralConfiguration.IsSysTracer = false;

                installationMonitoringWrapper.IsSnapShotComplited = false;

                new SnapshotFacade(installationMonitoringWrapper).CreateSnapshot(SnapshotConfiguration.SnapShotFolder,
                    1, true);
            }
        }

        /// <summary>
        /// Snapshot variant of the capture start, called with "Snapshotting". Parsing rules match
        /// MonitoringCommandExecute.
        /// </summary>
        private void SnapshotCommandExecute(object args)
        {
            IsButtonsEnabled = false;

            ExternalSnapshotTool.PackagingMethodEnum packagingMethod;
            if (args is null || !Enum.TryParse(args.ToString(), out packagingMethod))
                throw new NotSupportedException("Not supported pacjaging method " + args);

            ExternalSnapshotTool.PackagingMethod = packagingMethod;
            GeneralConfiguration.IsSysTracer = false;

            // Without an existing first snapshot the buttons are re-enabled and no form changes;
            // otherwise monitoring is marked not started and the InstallationMonitoring form is
            // shown, unlike the Monitoring path, which stays on this form.
            if (!CapturingHelper.Snap1Existing(false))
            {
                IsButtonsEnabled = true;
                return;
            }

            SnapshotConfiguration.ResetScannedResourceList();
            FirstSnapshotPrepareStart();
            SetMonitoringStarted(false);

            using (new OverrideCursor(Cursors.Wait))
            {
                Pools.Show(FormName.InstallationMonitoring);
                Pools.Forms[FormName.SelectMode].Hide();
            }
        }
        public ICommand SnapshotCommand
        {
            get { return snapshotCommand ?? (snapshotCommand = new BaseCommand(ExecuteSnapshotCommand)); }
        }

        public ICommand CreateProjectWithWizardCommand
        {
            get { return createProjectWithWizardCommand ?? (createProjectWithWizardCommand = new BaseCommand(CreateProjectWithWizard)); }
        }

        /// <summary>
        /// Runs the CaptureInstallationStepByStep target through IntegrityCheckerLauncher with this
        /// wrapper.
        /// </summary>
        private void CreateProjectWithWizard(object obj)
        {
            VALVINEX.Common.Utils.IntegrityCheckSupport.IntegrityCheckerLauncher.InvokeGeneratorStoredCode(GeneratorLaunchTargets.CaptureInstallationStepByStep, this);
        }

        /// <summary>
        /// Opens the capture installation wizard as a modal dialog owned by the main window; unlike
        /// SveyaShyet, no license check runs first.
        /// </summary>
        public void CaptureInstallationStepByStep()
        {
            var vm = new CaptureInstallationWizard();
            var wizard = new WizardWindowCore();
            wizard.DataContext = vm;
            wizard.Owner = Application.Current.MainWindow;

            Logger.Log(LogLevel.INFO, "[UserAction] Starting capture installation wizard");
            wizard.ShowDialog();
        }

        /// <summary>
        /// Passes the enum name as a string, so SnapshotCommandExecute parses it back into
        /// PackagingMethodEnum.
        /// </summary>
        private void ExecuteSnapshotCommand(object args)
        {
            SnapshotCommandExecute("Snapshotting");
        }
    }
}
