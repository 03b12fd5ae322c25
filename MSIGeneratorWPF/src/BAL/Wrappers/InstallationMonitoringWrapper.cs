/*
 * Backs the capture window that takes the first system snapshot before an installation is
 * monitored. Its bound properties read and write shared GeneralConfiguration values, so whatever
 * is chosen here is what later steps read, and each command getter wraps a private handler in a
 * BaseCommand. CreateSnapshot builds the snapshot path, sets the SysTracer flag and passes this
 * wrapper to SnapshotFacade. SnapshotCreated then clears the busy state, stops on the first logged
 * error or may call Next to open the WaitingForUserAction window. For a first snapshot under
 * system monitoring it also adds a RunOnce key through CaptureInstallationRestartHelper.
 */
namespace MSIGeneratorWPF.BAL.Wrappers
{
    using MSIGeneratorWPF.UI.Wizards.CaptureInstallationModels;
    using MSIGeneratorWPF.UI.Wizards.CaptureSupport;
    using System;
    using Microsoft.Win32;
    using System.Windows;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows.Input;
    using BusinessLayer.Utils;
    using ZetaLongPaths;
    using MSIGeneratorWPF.Utils;
    using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
    using BusinessLayer.ExternalTools;
    using global::BusinessLayer.Common.Configurations;
    using VALVINEX.Common.MessageBox;
    using BusinessLayer.Configurations;
    using BusinessLayer.Common.Messaging;
    using BusinessLayer.Common.Events;
    using BusinessLayer.Snapshots;
    using VALVINEX.Common.UI.Core;

    /// <summary>
    /// Installation Monitoring Window
    /// </summary>
    public class InstallationMonitoringWrapper : SnapshottingViewModelBase
    {
        /// <summary>
        /// Backing value for SnapTime; unlike the other bound values it is kept on this instance
        /// rather than in GeneralConfiguration.
        /// </summary>
        private string snapTime;

        /// <summary>
        /// Gets CreateSnapshotCommand
        /// </summary>
        public ICommand CreateSnapshotCommand
        {
            get
            {
                // A new command object is built on every read of the property, each bound to the
                // same handler.
                return new BaseCommand(this.CreateSnapshot);
            }
        }

        /// <summary>
        /// Gets CompareSnapshotsCommand
        /// </summary>
        public ICommand CompareSnapshotsCommand
        {
            get
            {
                return new BaseCommand(this.CompareSnapshots);
            }
        }

       
        /// <summary>
        /// Gets CloseCommand
        /// </summary>
        public ICommand CloseCommand
        {
            get
            {
                // Closing goes through HideForm, so it asks for confirmation and may only cancel a
                // busy background worker instead of hiding the window.
                return new BaseCommand(o => this.HideForm());
            }
        }

        /// <summary>
        /// NextCommand
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                return new BaseCommand(this.Next);
            }
        }


        /// <summary>
        /// Gets Dialog command.
        /// </summary>
        public ICommand DialogCommand
        {
            get
            {
                return new BaseCommand(this.FileDialogCommand);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallationMonitoringWrapper" /> class
        /// </summary>
        public InstallationMonitoringWrapper()
        {
        }

        /// <summary>
        /// Gets Command for drag and drop
        /// </summary>
        public ICommand DragInstallationFileCommand
        {
            get
            {
                return new BaseCommand(this.DragInstallationFile);
            }
        }

        public ICommand OpenDocuGeneratorSiteCommand
        {
            get
            {
                return new BaseCommand((o) =>
                {
                    // Only a message is shown here; no site or process is opened.
                    ValvinexMessageBox.Show(Messages.GetText("DocuGeneratorRequiredDilogMessage"));
                });
            }
        }

        /// <summary>
        /// Gets window title
        /// </summary>
        public string WindowTitle
        {
            get
            {                   
                // The title follows the SysTracer flag, which CreateSnapshot turns on;
                // UpdatePropertiesAfterVisibleChange re-raises WindowTitle so the binding picks up
                // the change.
                if (!GeneralConfiguration.IsSysTracer)
                {
                    // For first CaptureSupport
                    return Messages.GetText("FIRST_SYSTEM_SNAPSHOT");
                }

                // Second install for Package
                return Messages.GetText("CREATE_SNAPSHOT");
            }
        }

        /// <summary>
        /// Gets or sets installationFile
        /// </summary>
        public string InstallationFile
        {
            get
            {
                // The path is stored in GeneralConfiguration, so every other reader of InstallPath
                // sees the value chosen in this window.
                return GeneralConfiguration.InstallPath;
            }

            set
            {
                // Notification is raised only when the value really changes, so setting the same
                // path again from the dialog or a drop does not refresh bindings.
                if (value != GeneralConfiguration.InstallPath)
                {
                    GeneralConfiguration.InstallPath = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("InstallationFile"));
                }
            }
        }

        /// <summary>
        /// Gets or sets AutoInstall
        /// </summary>
        public bool AutoInstall
        {
            get
            {
                return GeneralConfiguration.AutoInstall;
            }

            set
            {
                if (value != GeneralConfiguration.AutoInstall)
                {
                    GeneralConfiguration.AutoInstall = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("AutoInstall"));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the DocuGeneratorOption should be enabled
        /// </summary>
        public bool IsDockuGeneratorAvailible
        {
            get
            {
                // Read from the ICMCreatorTool singleton on each access; this class raises no
                // notification when it changes.
                return ICMCreatorTool.Instance.IsAvailible;
            }
        }

        /// <summary>
        /// Gets or sets a value on the DockuGenerator
        /// </summary>
        public bool DockuGenerator
        {
            get
            {
                return GeneralConfiguration.StartICMCreator;
            }

            set
            {
                // Unlike InstallationFile and AutoInstall, this setter notifies even when the
                // value is unchanged.
                GeneralConfiguration.StartICMCreator = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("DockuGenerator"));
            }
        }

        /// <summary>
        /// MSI call back when snapshot is created
        /// </summary>
        /// <param name="snapshotId">first or 2nd snapshot</param>
        public override void SnapshotCreated(int snapshotId)
        {
            // Controls are enabled only if the shared background worker is no longer busy.
            IsEnabled = !Pools.BackgroundWorker.IsBusy;
            // Appends the localized DONE text after a space to whatever status text is already
            // shown.
            SnapInfo = SnapInfo + " " + Messages.GetText("DONE");
            OnPropertyChanged(new PropertyChangedEventArgs("ProgressBarText"));

            this.IsSnapShotComplited = true;

            Mouse.OverrideCursor = null;

            // HasError is reset before the log is scanned, so an error from an earlier run does
            // not carry over.
            this.HasError = false;

            // If no WaitingForUserActionWrapper is registered, the callback stops here and the log
            // check, Next and the RunOnce key are all skipped.
            if (!(Pools.GetWrapper(FormName.WaitingForUserAction) is WaitingForUserActionWrapper))
            {
                return;
            }

            // Second snapshot
            var selectMode = Pools.GetWrapper(FormName.SelectMode) as SelectModeWrapper;
            if (selectMode != null)
            {
                selectMode.IsButtonsEnabled = true;
            }

            // The first Error entry decides: its Step becomes ErrorText, the whole log is cleared
            // and the method returns, so neither Next nor the RunOnce key is reached.
            foreach (var log in this.installLog)
            {
                if (log.Type == BasicLogEvent.LogType.Error)
                {
                    this.HasError = true;
                    this.ErrorText = log.Step;
                    this.installLog.Clear();
                    return;
                }
            }

            // Next is called only when no error was found and the SysTracer flag is off.
            if (!this.HasError && !GeneralConfiguration.IsSysTracer)
            {
                this.Next(null);
            }

            // Snapshot=1==StartMonitoring
            if (snapshotId == 1 &&
                !GeneralConfiguration.IsSilenceMode &&
                !GeneralConfiguration.AutoMode &&
                !GeneralConfiguration.IsSysTracer &&
                ExternalSnapshotTool.PackagingMethod == ExternalSnapshotTool.PackagingMethodEnum.SystemMonitoring)
            {
                // All five conditions must hold: snapshot id 1, neither silent nor auto mode,
                // SysTracer off, and SystemMonitoring as the packaging method.
                this.CreateRunOnceKey();
            }
        }

        /// <summary>
        /// Create first CaptureSupport
        /// </summary>
        /// <param name="args">The event Args</param>
        private void CreateSnapshot(object args)
        {
            // A false result stops the method before any configuration value is changed.
            if (!this.ActualizeSnapshotName())
            {
                return;
            }

            GeneralConfiguration.ProccesStartTime = DateTime.Now;

            var snapshotToPath = SnapshotConfiguration.SnapShotFolderSysTracer;
            // The package name is replaced with the default snapshot name, announced and validated
            // before it becomes part of the file name.
            GeneralConfiguration.PackageName = Helper.GetDefaultSnapshotName();
            OnPropertyChanged("PackageName");
            this.ValidatePackageName();

            // The file is the package name plus the .mgsn extension inside the SysTracer snapshot
            // folder, e.g. package name Pkg gives Pkg.mgsn in that folder.
            snapshotToPath = ZlpPathHelper.Combine(snapshotToPath, GeneralConfiguration.PackageName + ".mgsn");
            // Path and SysTracer flag are stored before the facade starts, so code running during
            // and after the snapshot reads the new values.
            GeneralConfiguration.LastSysTracerSavedSnapshotPath = snapshotToPath;
            GeneralConfiguration.IsSysTracer = true;
            // Cleared here and set back to true in SnapshotCreated.
            this.IsSnapShotComplited = false;

            var facadeSnapshot = new SnapshotFacade(this);
            // This wrapper is handed to the facade; snapshot id 1 is the value SnapshotCreated
            // compares against before adding the RunOnce key.
            facadeSnapshot.CreateSnapshot(snapshotToPath, 1, false);

            this.OnPropertyChanged("SnapShotPath");
        }

        /// <summary>
        /// Compare created first CaptureSupport
        /// </summary>
        /// <param name="args">The event Args</param>
        private void CompareSnapshots(object args)
        {
            if (!this.ActualizeSnapshotName())
            {
                return;
            }

            // No comparison starts here; the WaitingForUserAction window is shown first and then
            // this one is hidden.
            Pools.Show(FormName.WaitingForUserAction);
            Pools.Forms[FormName.InstallationMonitoring].Hide();
        }

        /// <summary>
        ///  Hide Form
        /// </summary>
        public void HideForm()
        {
            if (!this.ActualizeSnapshotName())
            {
                return;
            }

            // Any answer but Yes leaves the capture untouched.
            if (ValvinexMessageBox.Show(Messages.GetText("TitleConfirm"), Messages.GetText("CancelCapturingProcessConfirmation"), ValvinexMessageBoxButtons.YesNo, ValvinexMessageBoxImage.Question) != ValvinexMessageBoxResult.Yes)
            {
                return;
            }

            // While the shared worker is busy only cancellation is requested and the window stays
            // open; otherwise this window is hidden and SelectMode is shown.
            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
            }
            else
            {
                if (Pools.Forms.ContainsKey(FormName.InstallationMonitoring))
                {
                    Pools.Forms[FormName.InstallationMonitoring].Hide();
                }

                Pools.Show(FormName.SelectMode);
            }

            // The abort flag is set in both branches, after cancellation or navigation.
            SnapshotConfiguration.AbortSnapshoting = true;
        }

        /// <summary>
        /// Move to the next step
        /// </summary>
        /// <param name="args">The event args</param>
        private void Next(object args)
        {
            // The wait cursor stays on while settings are saved and windows are switched, and is
            // released when the using block ends.
            using (new OverrideCursor(Cursors.Wait))
            {      
                // Scanned resources and per-user settings are saved before this step is left.
                SnapshotConfiguration.SaveScannedResourceList(null);

                GeneralConfiguration.SavePerUserConfig();

                Window active;
                if (Pools.Forms.TryGetValue(FormName.InstallationMonitoring, out active))
                {
                    active.Hide();
                }

                // A visible SelectMode window is hidden and the cursor override cleared.
                if (Pools.Forms.TryGetValue(FormName.SelectMode, out active))
                {
                    if (active.IsVisible)
                    {
                        active.Hide();
                        Mouse.OverrideCursor = null;
                    }
                }

                if (Pools.Forms.TryGetValue(FormName.SelectMode, out active))
                {
                    if (active.IsVisible)
                    {
                        active.Hide();
                        Mouse.OverrideCursor = null;
                    }
                }

                // WaitingForUserAction is shown last, after the other windows are hidden.
                Pools.Show(FormName.WaitingForUserAction);
            }
        }       

       
        /// <summary>
        ///  Run windows explorer at given location
        /// </summary>
        /// <param name="args">The event args</param>
        private void RunExplorerAt(object args)
        {
            var location = args as string;

            // Returns without doing anything when the argument is not a non-empty string naming an
            // existing directory, or when the snapshot name cannot be actualized.
            if (string.IsNullOrEmpty(location))
            {
                return;
            }

            if (!ZlpIOHelper.DirectoryExists(location))
            {
                return;
            }

            if (!this.ActualizeSnapshotName())
            {
                return;
            }

            var process = new Process
            {
                StartInfo =
                {
                    FileName = "explorer.exe",
                    Arguments = location
                }
            };

            // Explorer is started with the folder as its argument and the Process handle is closed
            // at once; closing the handle does not end the Explorer process.
            process.Start();
            process.Close();
        }

        /// <summary>
        /// Sets the exclusion list so that it will be used for installation wizards.
        /// </summary>
        /// <param name="exclusionList">Exclusion list to be set for the package</param>
        public void SetExclusionList(ExclusionList exclusionList)
        {
        }

        /// <summary>
        /// File open dialog implementation
        /// </summary>
        /// <param name="args">The event Args</param>
        private void FileDialogCommand(object args)
        {
            // The dialog opens in the snapshot folder when no installation file is set yet, else
            // at the current installation file path.
            var dlg = new OpenFileDialog
                          {
                              Filter = "Installation Files|*.msi;*.exe;*.bat;*.cmd;*.vbs",
                              CheckFileExists = true,
                              InitialDirectory =
                                  string.IsNullOrEmpty(this.InstallationFile)
                                      ? SnapshotConfiguration.SnapShotFolder
                                      : this.InstallationFile
                          };
            var result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool, so only an explicit true counts; cancelling
            // leaves every value unchanged.
            if (result == true)
            {
                this.InstallationFile = dlg.FileName;
                // The package name is derived from the chosen file and also stored as
                // GeneratedPackageName, which RunInstallation compares PackageName against.
                this.PackageName = FileSystemHelper.GetFileNameWithoutExtension(this.InstallationFile);
                GeneralConfiguration.GeneratedPackageName = this.PackageName;
                // Copies name and file into the WaitingForUserAction wrapper if one is registered,
                // so both windows show the same selection.
                if (Pools.Wrappers.ContainsKey(FormName.WaitingForUserAction))
                {
                    var form = Pools.Wrappers[FormName.WaitingForUserAction] as WaitingForUserActionWrapper;
                    if (form != null)
                    {
                        form.PackageName = this.PackageName;
                        form.InstallationFile = this.InstallationFile;
                    }
                }
            }
        }
        /// <summary>
        /// The dropped file becomes the installation file; the package name is taken from it only
        /// while the package-name warning is showing.
        /// </summary>
        private void DragInstallationFile(object args)
        {
            this.InstallationFile = base.BaseDragFunctionality(args);

            if (this.IsShowPackageNameWarning)
            {
                this.PackageName = FileSystemHelper.GetFileNameWithoutExtension(this.InstallationFile);
            }
        }

        /// <summary>
        /// Creates RunOnce key
        /// </summary>
        public void CreateRunOnceKey()
        {
            // Called from SnapshotCreated and from the PackageName setter of
            // WaitingForUserActionWrapper.
            CaptureInstallationRestartHelper.AddRunOnceKey();
        }

        #region Bindings
        
        /// <summary>
        /// Gets or sets SnapTime
        /// </summary>
        public string SnapTime
        {
            get
            {
                return this.snapTime;
            }

            set
            {
                // Notifies on every set, even when the value is unchanged.
                this.snapTime = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("SnapTime"));
            }
        }

        #endregion

        /// <summary>
        /// Updates all data bindings on wrapper after wrapper gets visible
        /// </summary>
        public override void UpdatePropertiesAfterVisibleChange()
        {
            // Base bindings are refreshed first, then the properties read from
            // GeneralConfiguration, which other windows may have changed while this one was
            // hidden.
            base.UpdatePropertiesAfterVisibleChange();
            this.OnPropertyChanged("WindowTitle");
            this.OnPropertyChanged("InstallationFile");
            this.OnPropertyChanged("AutoInstall");
            this.OnPropertyChanged("DockuGenerator");
            this.OnPropertyChanged("IsFolderExist");
        }        
    }
}
