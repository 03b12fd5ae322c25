/*
 * Backs the window shown while the user runs the installer being captured, and finishes the
 * capture by comparing snapshots. PackageName lives in GeneralConfiguration and, when system
 * monitoring is the packaging method, also refreshes the RunOnce key through the
 * InstallationMonitoring wrapper. RunInstallation starts the chosen file on a BackgroundWorker,
 * picking MsiExec, Cscript or the file itself by extension, and waits for it to exit. Compare
 * prepares the difference file path, resets the shared context flags and hands snapshot locations
 * and profile options to SnapshotFacade. BackToHomeScreen stops the ICM creator and monitoring,
 * removes the RunOnce key and returns to SelectMode.
 */
namespace MSIGeneratorWPF.BAL.Wrappers
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows.Input;
    using System.Windows.Threading;
    using BusinessLayer.Common.Configurations;
    using BusinessLayer.Common.Messaging;
    using BusinessLayer.Configurations;
    using BusinessLayer.Snapshots;
    using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
    using BusinessLayer.Utils;
    using MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction;
    using MSIGeneratorWPF.UI.Wizards.CaptureInstallationModels;
    using MSIGeneratorWPF.UI.Wizards.CaptureSupport;
    using MSIGeneratorWPF.Utils;
    using VALVINEX.Common.Logging;
    using VALVINEX.Common.MessageBox;
    using ZetaLongPaths;
    using VALVINEX.Common.UI.Core;

    public class WaitingForUserActionWrapper : MonitoringViewModelBase
    {
        /// <summary>
        /// Same object as the base context, kept with its concrete type; CreateContext assigns both
        /// together.
        /// </summary>
        private ContextWaitForUserActionWrapper typedContext;

        public WaitingForUserActionWrapper()
        {
        }

        /// <summary>
        /// Create context for this wrapper
        /// </summary>
        protected override void CreateContext()
        {
            // Both fields must refer to the one instance, or typed and base access would see
            // different state.
            this.typedContext = new ContextWaitForUserActionWrapper();
            this.context = this.typedContext;
        }

        #region Form properties

        /// <summary>
        /// Gets or sets name of package
        /// </summary>
        public override string PackageName
        {
            get
            {
                return GeneralConfiguration.PackageName;
            }

            set
            {
                // Every set, even to an unchanged value, refreshes the RunOnce key when the
                // InstallationMonitoring wrapper exists and system monitoring is the packaging
                // method.
                GeneralConfiguration.PackageName = value;

                var form = Pools.GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;
                if (form != null)
                {
                    if (ExternalSnapshotTool.PackagingMethod == ExternalSnapshotTool.PackagingMethodEnum.SystemMonitoring)
                    {
                        form.CreateRunOnceKey();
                    }
                }

                this.OnPropertyChanged(new PropertyChangedEventArgs("PackageName"));
                // Set to false and then to its real value: an empty name ends with the warning
                // shown, a non-empty one with it hidden.
                this.IsShowPackageNameWarning = false;
                this.IsShowPackageNameWarning = string.IsNullOrEmpty(this.PackageName);
                // IsFolderExist and PackagePath are re-raised so bindings read them again with the
                // new name.
                this.OnPropertyChanged("IsFolderExist");
                this.OnPropertyChanged("PackagePath");
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Back to home screen method command
        /// </summary>
        public ICommand BackToHomeScreenCommand
        {
            get
            {
                // Passes null, so no closing event is involved when the button is used.
                return new BaseCommand((o) => this.BackToHomeScreen(null));
            }
        }

        /// <summary>
        /// Back To Home Screen
        /// </summary>
        /// <param name="args">CancelEventArgs</param>
        public void BackToHomeScreen(CancelEventArgs args)
        {
            // From a closing event the close is always cancelled, even if the user then answers
            // No; the window is hidden further down only after Yes.
            if (args != null)
            {
                args.Cancel = true;
            }

            if (ValvinexMessageBox.Show(Messages.GetText("TitleConfirm"), Messages.GetText("CancelCapturingProcessConfirmation"), ValvinexMessageBoxButtons.YesNo, ValvinexMessageBoxImage.Question) != ValvinexMessageBoxResult.Yes)
            {
                return;
            }

            // After confirmation the steps run in order: stop the ICM creator, remove the RunOnce
            // key, stop file and MSI monitoring where used, stop general monitoring, set the abort
            // flag, then switch windows.
            this.Context.StopICMCreator();

            // remove run key
            CaptureInstallationRestartHelper.RemoveRunOnceKey();

            // stop monitoring
            if (!this.Context.IsSysTracer)
            {
                // File monitoring and MSI logging are torn down only outside SysTracer mode and
                // only when MSI monitoring was on.
                if (SnapshotConfiguration.MonitoringMsi)
                {
                    FileSystemMonitor.Instance.StopMonitoring();
                    RegistryHelper.DisableMsiLogging();
                    this.StopFileStatusUpdate();
                }
            }

            MonitoringWrapper.StopMonitoring();

            SnapshotConfiguration.AbortSnapshoting = true;

            // back to home screen
            Pools.Show(FormName.SelectMode);
            // SelectMode is shown before this window is hidden.
            Pools.Forms[FormName.WaitingForUserAction].Hide();
        }
       
        #endregion

        protected override void DragInstallationFile(object args)
        {
            this.InstallationFile = base.BaseDragFunctionality(args);
            // Unlike the InstallationMonitoring version, the package name is always replaced from
            // the dropped file.
            this.PackageName = FileSystemHelper.GetFileNameWithoutExtension(this.InstallationFile);
        }

        public ICommand DialogCommand
        {
            get
            {
                return new BaseCommand(this.FileDialogCommand);
            }
        }

        protected void FileDialogCommand(object args)
        {
            // This filter adds an All files entry beside the installation file types.
            var dlg = new Microsoft.Win32.OpenFileDialog
                          {
                              Filter = "Installation Files(msi;exe;bat;cmd;vbs)|*.msi;*.exe;*.bat;*.cmd;*.vbs|All files (*.*)|*.*",
                              CheckFileExists = true,
                              InitialDirectory =
                                  string.IsNullOrEmpty(this.InstallationFile)
                                      ? SnapshotConfiguration.SnapShotFolder
                                      : this.InstallationFile
                          };
            var result = dlg.ShowDialog();
            if (result == true)
            {
                this.InstallationFile = dlg.FileName;
                // The PackageName setter runs, so the RunOnce key and the warning flag are
                // refreshed as well.
                this.PackageName = FileSystemHelper.GetFileNameWithoutExtension(this.InstallationFile);
            }
        }

        /// <summary>
        /// Run installation
        /// </summary>
        /// <param name="args">the args</param>
        protected override void RunInstallation(object args)
        {
            // With no path, nothing starts: no ICM creator and no worker.
            if (string.IsNullOrEmpty(this.InstallationFile))
            {
                // nothing to install
                return;
            }

            Logger.Log(LogLevel.Debug, "[UserAction] Running installation " + this.InstallationFile);

            if (GeneralConfiguration.StartICMCreator)
            {
                WaitingForUserActionModel.DoStartIcmCreator();
            }

            var bw = new BackgroundWorker { WorkerSupportsCancellation = true };

            // When the worker ends, silent mode calls SetupFinished through
            // Dispatcher.CurrentDispatcher; SetupIsLoading is cleared in every mode.
            bw.RunWorkerCompleted += (sender, e) =>
            {
                if (GeneralConfiguration.IsSilenceMode)
                {
                    var action = new Action(
                        () =>
                            {
                                this.SetupFinished(null);
                            });

                    Dispatcher.CurrentDispatcher.Invoke(action);
                }

                this.SetupIsLoading = false;
            };

            bw.DoWork += (sender, e) =>
            {
                this.SetupIsLoading = true;

                // Reset differences for new compare
                if (string.Compare(GeneralConfiguration.PackageName, GeneralConfiguration.GeneratedPackageName, StringComparison.InvariantCulture) == 0)
                {
                    this.PackageName = FileSystemHelper.GetFileNameWithoutExtension(this.InstallationFile);
                }

                var windowsversion = Environment.OSVersion.Version.Major;
                Logger.Log(LogLevel.Debug, "Running installation. OS version from system is:{0}", Environment.OSVersion.Version);
                var setupProcess = new Process();

                // On major version 6 or later the runas verb requests elevation, e.g. version 10.0
                // has major 10 and uses it.
                if (windowsversion >= 6)
                {
                    setupProcess.StartInfo.Verb = "runas";
                }

                // The extension picks the launcher without regard to case, so "SETUP.MSI" goes to
                // msiexec and ".VBS" to the script host as their lower-case forms do.
                var fileType = ZlpPathHelper.GetExtension(this.InstallationFile)?.ToLowerInvariant();

                try
                {
                    // .msi files go to MsiExec with /i and the quoted path, .vbs files to Cscript
                    // with the quoted path, and any other file is started directly.
                    switch (fileType)
                    {
                        case ".msi":
                            {
                                setupProcess.EnableRaisingEvents = false;
                                setupProcess.StartInfo.FileName = MsiExec;
                                setupProcess.StartInfo.Arguments = "/i " + "\"" + this.InstallationFile + "\"";
                                setupProcess.Start();
                            }

                            break;
                        case ".vbs":
                            {
                                setupProcess.EnableRaisingEvents = false;
                                setupProcess.StartInfo.FileName = Cscript;
                                setupProcess.StartInfo.Arguments = "\"" + this.InstallationFile + "\"";
                                setupProcess.Start();
                            }

                            break;
                        default:
                            {
                                setupProcess.EnableRaisingEvents = false;
                                setupProcess.StartInfo.FileName = this.InstallationFile;
                                setupProcess.Start();
                            }

                            break;
                    }

                    // Blocks the worker until setup exits; an exception from starting or waiting
                    // is logged and the worker still completes.
                    setupProcess.WaitForExit();
                }
                catch (Exception exception)
                {
                    Logger.Log(LogLevel.Error, exception, exception.Message);
                }
            };

            bw.RunWorkerAsync();
        }
        #region Compare

        public ICommand CompareCommand
        {
            get
            {
                return new BaseCommand(this.Compare);
            }
        }

        protected void Compare(object args)
        {
            Logger.Log(LogLevel.Debug, "[UserAction] Comparing snapshots " + this.FirstSnapshotLocation + " " + this.SecondSnapshotLocation);

            // The path is rebuilt first so the existence check and the overwrite prompt use the
            // current name.
            this.RebuildDifLocationPath();

            if (this.IsDiffFileExists)
            {
                // Cancel stops the compare; otherwise the existing file is deleted before a new
                // one is produced.
                if (MsgBoxWPFWrapper.ShowMessage(
                    Messages.GetText("APP_NAME"),
                    String.Format(Messages.GetText("ProjectNameOverwriteText"), this.DifFileName),
                    false,
                    true).ButtonClicked == System.Windows.MessageBoxResult.Cancel)
                {
                    return;
                }

                // Remove to fit AutoMode functionality
                ZlpIOHelper.DeleteFile(this.DiffFileLocation);
            }

            // DiffFileLocation which was set by the user could have been changed since Rebuild with a new content package number or even an "_1" appended if it existed so we have to build create a folder to match the DiffFileLocation         
            try
            {
                // The folder is created when missing; any failure rebuilds the path, refreshes
                // bindings, shows a message and stops the compare.
                var differenceFolderPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(this.diffFileLocation);
                if (!ZlpIOHelper.DirectoryExists(differenceFolderPath))
                {
                    ZlpIOHelper.CreateDirectory(differenceFolderPath);
                }
            }
            catch
            {
                this.RebuildDifLocationPath();
                this.UpdateBindings();
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), Messages.GetText("ProjectDifferenceFolderCannotBeCreatedText"), false, false);
                return;
            }

            // Update the file/folder names before comparison starts
            this.UpdateBindings();

            // set difference file for compare
            GeneralConfiguration.DiffFileLocation = this.DiffFileLocation;

            // Context flags are reset for a new compare: no error, process started, snapshot done,
            // compare pending.
            this.Context.HasError = false;
            this.Context.IsProcessStarted = true;
            this.Context.IsSnapShotComplited = true;
            this.Context.IsCompareComplited = false;

            GeneralConfiguration.ProccesStartTime = DateTime.Now;

            WaitingForUserActionModel.UpdateProperiesAsyns();

            this.Context.SetExclusions();

            // Exclusions and the current profile's app-settings and shortcut options are set on
            // the facade before CompareSnapshots is called.
            var facadeSnapshot = new SnapshotFacade(SnapshotWrapper);
            facadeSnapshot.SetExclusionList(this.Context.ExclusionList);
            facadeSnapshot.SetAppSettingsOptions(ConfigurationUtils.CreateAppSettingsOptions(ProfileConfiguration.CurrentProfile));
            facadeSnapshot.SetShortcutExclusionOptions(ConfigurationUtils.CreateShortcutExclusionOptions(ProfileConfiguration.CurrentProfile));
            // The difference file location is passed in two argument positions, with an empty
            // string between the first snapshot and the second.
            facadeSnapshot.CompareSnapshots(this.FirstSnapshotLocation, GeneralConfiguration.DiffFileLocation, string.Empty, this.SecondSnapshotLocation, GeneralConfiguration.DiffFileLocation);
        }

        #endregion
    }
}
