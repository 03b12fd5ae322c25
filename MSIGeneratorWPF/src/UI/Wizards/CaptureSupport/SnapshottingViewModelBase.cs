/*
 * A base view model for capture wizard pages that run a snapshot, driven by the snapshot engine
 * through the INotifySnapshotProcess callbacks for start, compare, cancel and error, while derived
 * classes supply SnapshotCreated. Monitoring log events arrive through the MVVM Light messenger
 * into a bindable list. While a snapshot runs, a poller thread reads the shared
 * SnapshotConfiguration progress state every 200 ms and raises change notifications for progress,
 * status text and elapsed time. Package name validation and the rename of the last saved snapshot
 * keep much of their state in static configuration classes and Pools, so other views see the same
 * values.
 */
using BusinessLayer;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using GalaSoft.MvvmLight.Messaging;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Configurations;
using MSIGeneratorWPF.UI.Wizards.CaptureInstallationModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ZetaLongPaths;

namespace MSIGeneratorWPF.UI.Wizards.CaptureSupport
{
    public abstract class SnapshottingViewModelBase : BasicWrapper, INotifySnapshotProcess
    {
        /// <summary>
        /// Declared as a Collection but built as a BindingList, so each Add raises list-change
        /// notifications; it is emptied at every snapshot start.
        /// </summary>
        protected readonly Collection<InstallationMonitoringLogEvent> installLog;

        /// <summary>
        /// Once this becomes true, the progress poller leaves its loop on its next pass.
        /// </summary>
        private bool isSnapShotComplited;
        private string processTime;
        private Thread progressThread;

        private bool hasError;
        private string errorText;

        private bool isSnapshotNameNotUnique;
        private bool isSnapshotNameTooLong;
        private bool isIncorrectPackageName;

        private bool isFolderExist;
        private string snapInfo;

        protected SnapshottingViewModelBase()
        {
            installLog = new BindingList<InstallationMonitoringLogEvent>();
            // Every InstallationMonitoringLogEvent sent through Messenger.Default is appended
            // here, on whichever thread sends it.
            Messenger.Default.Register<InstallationMonitoringLogEvent>(this, obj => installLog.Add(obj));
        }

        public ICollectionView LocalDrives { get; protected set; }

        public ICollectionView RegistryRoots { get; protected set; }

        public ICollectionView GeneratorScannedItems { get; protected set; }

        public void CompareStarted()
        {
            // The page stays disabled while the shared background worker is busy, so the overloads
            // below store their worker first to make this check see it.
            IsEnabled = !Pools.BackgroundWorker.IsBusy;
        }

        public void CompareStarted(BackgroundWorker compareWorker)
        {
            Pools.BackgroundWorker = compareWorker;
            CompareStarted();
        }

        public void DiffFileCreated(string diffFilePath)
        {
        }

        public bool IsSysTracer
        {
            get
            {
                return GeneralConfiguration.IsSysTracer;
            }

            set
            {
                // The flag is written through to GeneralConfiguration, so it is shared by every
                // view that reads that setting.
                if (value != GeneralConfiguration.IsSysTracer)
                {
                    GeneralConfiguration.IsSysTracer = value;
                    OnPropertyChanged(() => IsSysTracer);
                }
            }
        }

        /// <summary>
        /// Returns false only when the user cancels an overwrite, and true otherwise, including
        /// when it does nothing because the snapshot is unfinished, SysTracer is off, or the name
        /// is empty, flagged invalid or too long. With a package name of App, the target is
        /// App.mgsn in the SysTracer snapshot folder, and the last saved snapshot is moved there.
        /// </summary>
        public bool ActualizeSnapshotName()
        {
            if (!IsSnapShotComplited || !IsSysTracer || string.IsNullOrEmpty(GeneralConfiguration.PackageName) || IsIncorrectPackageName || IsShowPackageNameWarning || IsSnapshotNameTooLong)
            {
                return true;
            }

            var packageSnapshotLocation = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolderSysTracer, GeneralConfiguration.PackageName + ".mgsn");

            // The paths are compared in lower case, so a saved file whose path differs from the
            // target only in letter case is not moved onto itself.
            if (ZlpIOHelper.FileExists(GeneralConfiguration.LastSysTracerSavedSnapshotPath) &&
                !packageSnapshotLocation.ToLower().Equals(GeneralConfiguration.LastSysTracerSavedSnapshotPath.ToLower()))
            {
                if (ZlpIOHelper.FileExists(packageSnapshotLocation))
                {
                    // Only Cancel stops the rename, and any other button goes on to replace the
                    // existing file.
                    var result = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), string.Format(Messages.GetText("SnapshotNameOverwriteText"), PackageName), false, true, null, null, null, null, null, null, null, null);
                    if (result.ButtonClicked == MessageBoxResult.Cancel)
                    {
                        return false;
                    }

                    // The existing file with the package name is deleted first, so its name is
                    // free for the move.
                    ZlpIOHelper.DeleteFile(packageSnapshotLocation);
                }

                ZlpIOHelper.MoveFile(GeneralConfiguration.LastSysTracerSavedSnapshotPath, packageSnapshotLocation);
                // Recording the new path makes a repeated call compare equal and do nothing.
                GeneralConfiguration.LastSysTracerSavedSnapshotPath = packageSnapshotLocation;
            }

            return true;
        }

        public bool IsSnapShotComplited
        {
            get
            {
                return isSnapShotComplited;
            }
            set
            {
                if (value != isSnapShotComplited)
                {
                    isSnapShotComplited = value;
                    OnPropertyChanged(() => IsSnapShotComplited);
                }
            }
        }

        public string ProcessTime
        {
            get { return processTime; }
            set
            {
                if (processTime != value)
                {
                    processTime = value;
                    OnPropertyChanged(() => ProcessTime);
                }
            }
        }

        /// <summary>
        /// A cancelled capture removes the run-once key, hides the monitoring window if one is
        /// registered, ends the capture cycle, and shows the select mode window again when
        /// EndFullCircle returns false.
        /// </summary>
        public void ProcessCanceled()
        {
            CaptureInstallationRestartHelper.RemoveRunOnceKey();
            if (Pools.Forms.ContainsKey(FormName.InstallationMonitoring))
            {
                Window installationMonitoringControl = Pools.Forms[FormName.InstallationMonitoring];
                // The pool entry can hold null, hence the null-conditional call.
                installationMonitoringControl?.Hide();
            }

            if (!CmdCommands.EndFullCircle(false))
            {
                Pools.Show(FormName.SelectMode);
            }
            EnableSelectMode();
        }

        /// <summary>
        /// Performs the same cleanup as a cancel, but does not hide the monitoring window or show
        /// select mode itself.
        /// </summary>
        public void ProcessError(Exception error)
        {
            CaptureInstallationRestartHelper.RemoveRunOnceKey();
            CmdCommands.EndFullCircle(false);
            EnableSelectMode();
        }

        /// <summary>
        /// A first snapshot that ends without its snapshot gives the start screen back its buttons
        /// and the cursor (the monitoring capture disabled them there), as SnapshotCreated does.
        /// </summary>
        private static void EnableSelectMode()
        {
            // Setting the cursor to null drops the application-wide override and restores the
            // normal cursor.
            Mouse.OverrideCursor = null;
            var selectMode = Pools.GetWrapper(FormName.SelectMode) as SelectModeWrapper;
            // If the wrapper is missing or of another type, the cast yields null and no buttons
            // are re-enabled.
            if (selectMode != null)
            {
                selectMode.IsButtonsEnabled = true;
            }
        }

        public void SnapshotStarted(int snapshotId)
        {
            IsEnabled = !Pools.BackgroundWorker.IsBusy;
            // Clearing the log makes each snapshot's log start empty.
            installLog.Clear();
        }

        public void SnapshotStarted(int snapshotId, BackgroundWorker snapshotWorker)
        {
            Pools.BackgroundWorker = snapshotWorker;
            SnapshotStarted(snapshotId);

            // The poller is a foreground thread by default, so it keeps the process alive until
            // its loop exits.
            progressThread = new Thread(() =>
            {
                // These locals remember the last values seen, so a notification is raised only on
                // change: FinishedNum moving from 3 to 4 raises ProgressCurrent and
                // ProgressBarText once.
                int currentProgress = 0;
                int maximumProgress = 0;
                int currentScanning = 0;

                // The loop ends when the snapshot completes or an abort is flagged in
                // SnapshotConfiguration.
                while (!IsSnapShotComplited && !SnapshotConfiguration.AbortSnapshoting)
                {
                    if (currentScanning != SnapshotConfiguration.ProgressState.ScanningItems.Count())
                    {
                        OnPropertyChanged(() => ProgressBarText);
                        currentScanning = SnapshotConfiguration.ProgressState.ScanningItems.Count();
                    }

                    if (currentProgress != ProgressCurrent)
                    {
                        OnPropertyChanged(() => ProgressCurrent);
                        OnPropertyChanged(() => ProgressBarText);
                        currentProgress = ProgressCurrent;
                    }

                    if (maximumProgress != ProgressMaximum)
                    {
                        OnPropertyChanged(() => ProgressMaximum);
                        maximumProgress = ProgressMaximum;
                    }

                    // The elapsed time is measured from the shared process start time in
                    // GeneralConfiguration.
                    var timeSpan = DateTime.Now.Subtract(GeneralConfiguration.ProccesStartTime);
                    // The hours part is left out when it is zero: 75 seconds show as 01:15, and
                    // 3725 seconds show as 01:02:05.
                    ProcessTime = (timeSpan.Hours == 0 ? string.Empty : timeSpan.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":") +
                                  timeSpan.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":" +
                                  timeSpan.Seconds.ToString("D2", CultureInfo.InvariantCulture);

                    // Polling every 200 ms means the display can lag the real progress by up to
                    // that long.
                    Thread.Sleep(200);
                }

                // One last notification after the loop lets the text switch to the done or abort
                // message.
                OnPropertyChanged(() => ProgressBarText);
            });

            progressThread.Start();
        }

        /// <summary>
        /// This property has no setter, so bindings refresh only when the poller raises a
        /// notification for it.
        /// </summary>
        public int ProgressMaximum
        {
            get { return SnapshotConfiguration.ProgressState.TotalSnapshotNum; }
        }

        public string SnapShotPath
        {
            get { return SnapshotConfiguration.SnapShotFolderSysTracer; }
        }

        public int ProgressCurrent
        {
            get
            {
                return SnapshotConfiguration.ProgressState.FinishedNum;
            }
        }

        /// <summary>
        /// The checks run in priority order: an abort shows the trash-deletion process name, then a
        /// finished snapshot shows the done text, then an empty scan list shows the scanning text
        /// with " ...". Otherwise the scanning text is followed directly by the item names joined
        /// with ", ", for example A, B.
        /// </summary>
        public string ProgressBarText
        {
            get
            {
                if (SnapshotConfiguration.AbortSnapshoting)
                {
                    return SnapshotConfiguration.DeletingTrashProcess.Name;
                }

                if (SnapshotConfiguration.ProgressState.IsSnapshotFinished)
                {
                    return Messages.GetText("Snapshot_is_done");
                }

                if (!SnapshotConfiguration.ProgressState.ScanningItems.Any())
                {
                    return Messages.GetText("Scanning") + " ...";
                }

                return Messages.GetText("Scanning") + string.Join(", ", SnapshotConfiguration.ProgressState.ScanningItems.Select(item => item.Name));
            }
        }

        /// <summary>
        /// UpdatePropertiesAfterVisibleChange clears this flag each time the view becomes visible
        /// again.
        /// </summary>
        public bool HasError
        {
            get
            {
                return hasError;
            }

            set
            {
                if (value != hasError)
                {
                    hasError = value;
                    OnPropertyChanged(() => HasError);
                }
            }
        }

        public string ErrorText
        {
            get
            {
                return errorText;
            }

            set
            {
                if (value != errorText)
                {
                    errorText = value;
                    OnPropertyChanged(() => ErrorText);
                }
            }
        }

        public bool IsSnapshotNameNotUnique
        {
            get { return isSnapshotNameNotUnique; }
            set
            {
                if (!value.Equals(isSnapshotNameNotUnique))
                {
                    isSnapshotNameNotUnique = value;
                    OnPropertyChanged(() => IsSnapshotNameNotUnique);
                }
            }
        }

        public bool IsSnapshotNameTooLong
        {
            get { return isSnapshotNameTooLong; }
            set
            {
                if (!value.Equals(isSnapshotNameTooLong))
                {
                    isSnapshotNameTooLong = value;
                    OnPropertyChanged(() => IsSnapshotNameTooLong);
                }
            }
        }

        public bool IsIncorrectPackageName
        {
            get { return isIncorrectPackageName; }
            set
            {
                if (value != isIncorrectPackageName)
                {
                    isIncorrectPackageName = value;
                    OnPropertyChanged(() => IsIncorrectPackageName);
                }
            }
        }

        /// <summary>
        /// The name is stored in GeneralConfiguration, and every change re-runs the full
        /// validation.
        /// </summary>
        public string PackageName
        {
            get { return GeneralConfiguration.PackageName; }
            set
            {
                if (value != GeneralConfiguration.PackageName)
                {
                    GeneralConfiguration.PackageName = value;
                    OnPropertyChanged(() => PackageName);
                    ValidatePackageName();
                }
            }
        }

        public void ValidatePackageName()
        {
            // Resetting to false first forces a change notification even when the warning stays
            // true.
            IsShowPackageNameWarning = false;
            IsShowPackageNameWarning =  string.IsNullOrEmpty(PackageName);
            
            // The uniqueness flag is only recomputed when the snapshot folder exists; otherwise it
            // keeps its previous value.
            if (ZlpIOHelper.DirectoryExists(SnapShotPath))
            {
                // Matches a file named after the package with the .mgsn extension, ignoring letter
                // case.
                IsSnapshotNameNotUnique = ZlpIOHelper.GetFiles(SnapShotPath, "*.*").Any(item => item.Name.ToLower().Equals(PackageName.ToLower() + ".mgsn"));
            }

            IsSnapshotNameTooLong = PackageName.Length > GeneralConfiguration.MaxLenghtFileFolderName;

            // Notifying IsFolderExist makes bindings call its getter, which also recomputes
            // IsIncorrectPackageName.
            OnPropertyChanged(() => IsFolderExist);
            OnPropertyChanged(() => PackageName);
        }

        /// <summary>
        /// This getter has a side effect: it sets IsIncorrectPackageName as well as returning
        /// whether a folder with the package name exists under PackageFolder. An empty name gives
        /// false for both, and a name such as My|App with an invalid character gives false and
        /// marks the name incorrect.
        /// </summary>
        public bool IsFolderExist
        {
            get
            {
                if (string.IsNullOrEmpty(PackageName))
                {
                    isFolderExist = false;
                    IsIncorrectPackageName = false;
                }
                else if (PackageName.Any(ch => Path.GetInvalidFileNameChars().Contains(ch) || Path.GetInvalidPathChars().Contains(ch)))
                {
                    isFolderExist = false;
                    IsIncorrectPackageName = true;
                }
                else if (ZlpIOHelper.DirectoryExists(ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, PackageName)))
                {
                    isFolderExist = true;
                    IsIncorrectPackageName = false;
                }
                else
                {
                    isFolderExist = false;
                    IsIncorrectPackageName = false;
                }

                return isFolderExist;
            }
        }

        /// <summary>
        /// The value is backed by GeneralConfiguration, so ActualizeSnapshotName reads the same
        /// warning state.
        /// </summary>
        public bool IsShowPackageNameWarning
        {
            get { return GeneralConfiguration.IsShowPackageNameWarning; }
            set
            {
                if (value != GeneralConfiguration.IsShowPackageNameWarning)
                {
                    GeneralConfiguration.IsShowPackageNameWarning = value;
                    OnPropertyChanged(() => IsShowPackageNameWarning);
                }
            }
        }

        /// <summary>
        /// The configuration-backed properties are re-announced here because other views may have
        /// changed the shared settings while this one was hidden.
        /// </summary>
        public virtual void UpdatePropertiesAfterVisibleChange()
        {
            HasError = false;
            GetScannedItems();

            OnPropertyChanged(() => IsSysTracer);
            OnPropertyChanged(() => SnapShotPath);
            OnPropertyChanged(() => PackageName);
            OnPropertyChanged(() => IsShowPackageNameWarning);
        }

        protected virtual void GetScannedItems()
        {
            // GetDefaultView returns the shared default view for a given source collection, so
            // every consumer of these collections sees the same sorting and filtering.
            LocalDrives = CollectionViewSource.GetDefaultView(SnapshotConfiguration.LocalDrives);
            RegistryRoots = CollectionViewSource.GetDefaultView(SnapshotConfiguration.RegistryRoots);

            OnPropertyChanged(() => LocalDrives);
            OnPropertyChanged(() => RegistryRoots);
            GeneratorScannedItems = CollectionViewSource.GetDefaultView(ScannedItemsByGenerator());
        }

        /// <summary>
        /// This iterator yields three items in a fixed order, wrapping the permission, service and
        /// device snapshot settings, and creates them lazily as the sequence is enumerated.
        /// </summary>
        private IEnumerable<ScannedItem> ScannedItemsByGenerator()
        {
            yield return new ScannedItem(SnapshotConfiguration.PermissionsSnapshot);
            yield return new ScannedItem(SnapshotConfiguration.ServicesSnapshot);
            yield return new ScannedItem(SnapshotConfiguration.DevicesSnapshot);
        }

        public string SnapInfo
        {
            get { return snapInfo; }
            set
            {
                // Unlike the other setters, this one raises a notification on every assignment,
                // even when the value is unchanged.
                snapInfo = value;
                OnPropertyChanged(() => SnapInfo);
            }
        }

        /// <summary>
        /// A derived class handles completion here, and the progress loop stops only once
        /// IsSnapShotComplited is true or an abort is flagged.
        /// </summary>
        public abstract void SnapshotCreated(int snapshotId);
    }
}
