/*
 * Drives the capture wizard's monitoring and snapshot window. It binds the package name, the
 * diff-file location, the snapshot choice, the profile options and the detected MSI list to the
 * view. The constructor gets a Context from the abstract CreateContext, subscribes the static
 * FileAdded handler to FileSystemMonitor and wraps the shared static WaitingForUserActionModel in
 * a monitoring wrapper and a snapshot wrapper. StartMonitoring resets the context flags. In
 * SysTracer mode it lists .mgsn snapshots; otherwise it turns on MSI logging and file watching and
 * starts a background loop that calls UpdateStatus every second until StopFileStatusUpdate cancels
 * it. SetupFinished checks the snapshots, creates the package folder, stops monitoring, copies the
 * checked found files, fills the detected MSI list and starts the second snapshot asynchronously.
 * The profile-backed properties write each change to the selected profile file and to the current
 * ProfileConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.ExternalTools;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using BusinessLayer.Utils;
using Microsoft.WindowsAPICodePack.Dialogs;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.BAL.Wrappers.Helpers;
using MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction;
using MSIGeneratorWPF.Collections;
using MSIGeneratorWPF.UI.Wizards.CaptureInstallationModels;
using MSIGeneratorWPF.Utils;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.UI.Core;
using ZetaLongPaths;
using static BusinessLayer.Common.Configurations.SnapshotConfiguration;
using static BusinessLayer.Configurations.GeneralConfiguration;
using static BusinessLayer.Configurations.ProfileConfiguration;
using static BusinessLayer.Snapshots.ExternalTools.SnapshotTools.ExternalSnapshotTool;
using static BusinessLayer.Utils.FileSystemHelper;
using static MSIGeneratorWPF.Pools;
using static MSIGeneratorWPF.BAL.Profile;
using static MSIGeneratorWPF.BAL.Wrappers.PackageContextManager;
using static MSIGeneratorWPF.UI.Wizards.CaptureInstallationModels.CaptureInstallationRestartHelper;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using BusinessLayer.Common.Messaging;
using Microsoft.Win32;

namespace MSIGeneratorWPF.UI.Wizards.CaptureSupport
{
    /// <summary>
    /// Provides data for WindowMSIGenerationMonitoring
    /// </summary>
    public abstract class MonitoringViewModelBase : BasicWrapper
    {
        /// <summary>
        /// Static, so every instance and the static FileAdded handler take the same lock before
        /// appending to the shared found-files collection and persisting it.
        /// </summary>
        protected static readonly object lockAddObj = new object();
        /// <summary>
        /// Held for a whole UpdateStatus pass. It is a separate object from lockAddObj, so
        /// FileAdded does not wait for a status pass to finish.
        /// </summary>
        protected static readonly object updateFoundFilesSync = new object();
        protected const string Cscript = "cscript.exe";
        protected const string MsiExec = "msiexec.exe";

        /// <summary>
        /// Kept as text because the view edits it as a string; the setter parses it into the
        /// integer stored on the profile.
        /// </summary>
        protected string codePage;
        protected bool diffFileIsXml;

        /// <summary>
        /// Set by UpdateLocations to the folder that holds the diff file, or to the whole location
        /// when that location is an existing directory or has no file part.
        /// </summary>
        protected string difFileFolderForBinding = string.Empty;
        /// <summary>
        /// Parent of the diff file's folder. RebuildDifLocationPath combines it with difFileName to
        /// rebuild the full location.
        /// </summary>
        protected string difFileFolderPath = string.Empty;
        /// <summary>
        /// Diff file name without its extension. It doubles as the name of the package folder, as
        /// RebuildDifLocationPath shows.
        /// </summary>
        protected string difFileName = string.Empty;
        protected string diffFileLocation = GeneralConfiguration.DiffFileLocation;
        /// <summary>
        /// Starts true and is recomputed on every location change by UpdateLocations; it is one of
        /// the inputs of CanCompare.
        /// </summary>
        protected bool diffFileLocationIsValid = true;
        /// <summary>
        /// Bound filter index; FoundFilesCollectionChanged sets it to 1 once any found file exists.
        /// </summary>
        protected int filterDetectMsiIndex;
        /// <summary>
        /// Stays false until a location with a folder part is assigned, so CanCompare is false
        /// until both snapshots are chosen.
        /// </summary>
        protected bool firstSnapshotLocationIsValid;
        protected bool isDiffFileExists;
        protected bool isFolderExist;
        protected bool isIncorrectPackageName;

        protected ContextWaitForUserActionWizardWrapperBase context;

        protected string secondProcessTime;
        protected bool secondSnapshotLocationIsValid;
        /// <summary>
        /// Index -1 in these selection fields means nothing is selected; each setter treats -1 as
        /// "clear" or "leave the dependent value alone".
        /// </summary>
        protected int selectedDetectedMsi = -1;
        protected int selectedFirstSnapshot = -1;
        protected int selectedIndexCodePage = -1;
        protected int selectedProfile = -1;
        protected int selectedSecondSnapshot = -1;
        protected bool setupIsLoading;

        /// <summary>
        /// Replaced wholesale in SysTracer mode by StartMonitoring; the file dialog in
        /// SysTracerDialog appends to it.
        /// </summary>
        protected DispatchedObservableCollection<ZlpFileInfo> snapShotList = new DispatchedObservableCollection<ZlpFileInfo>();

        protected bool transformUpdateAddFiles;
        protected bool transformUpdateAddRegistry;
        protected bool transformUpdateFeatures;
        protected bool transformUpdateProperties;
        protected bool transformUpdateUpdateFiles;
        protected bool transformUpdateUpdateRegistry;

        protected Timer updateFoundFilesTimer;
        protected bool worningDiffFileVisibility;

        /// <summary>
        /// Owned by StartMonitoring and StopFileStatusUpdate. It is null whenever no status loop
        /// has been started or the last one has been cancelled.
        /// </summary>
        private CancellationTokenSource tokenSource;

        /// <summary>
        /// Base constructor. The order matters: the context must exist before UpdateExcList and
        /// before the wrappers that take it, and the shared model must exist before the wrappers
        /// are built.
        /// </summary>
        protected MonitoringViewModelBase()
        {
            Profiles = new DispatchedObservableCollection<Profile>();
            DetectedMsi.Clear();
            FoundFiles.Clear();

            // CreateContext must assign Context, because the next line dereferences it. It runs
            // before any derived constructor body, so derived fields set in constructors are not
            // yet initialised when it runs.
            CreateContext();
            Context.UpdateExcList();

            // The handler is a static method, so each construction would add an equal delegate.
            // Removing it first keeps exactly one subscription, however many view models are
            // created.
            FileSystemMonitor.Instance.MsiFileAdded -= FileAdded;
            FileSystemMonitor.Instance.LogFileAdded -= FileAdded;

            FileSystemMonitor.Instance.MsiFileAdded += FileAdded;
            FileSystemMonitor.Instance.LogFileAdded += FileAdded;

            // A single model instance is shared by all view models and by the static FileAdded
            // handler through WaitingForUserActionModelStaticInstance. It is created only on the
            // first construction.
            if (WaitingForUserActionModelStaticInstance == null)
            {
                WaitingForUserActionModelStaticInstance = new WaitingForUserActionModel();
            }

            // Both wrappers receive the shared model and this view model's context; SetupFinished
            // and CopyFoundFiles use them later.
            MonitoringWrapper = new WaitMonitoringWrapper(WaitingForUserActionModel, Context);
            SnapshotWrapper = new WaitSnapshotWrapper(WaitingForUserActionModel, Context);
        }

        public ContextWaitForUserActionWizardWrapperBase Context
        {
            get => context;

            set
            {
                context = value;
                OnPropertyChanged(nameof(Context));
            }
        }

        /// <summary>
        /// All three location checks must pass and the package name must fit the length limit. For
        /// example, a valid pair of snapshots with a diff path ending in .txt still leaves this
        /// false.
        /// </summary>
        public bool CanCompare => firstSnapshotLocationIsValid && secondSnapshotLocationIsValid && diffFileLocationIsValid && !IsPackageNameTooLong;

        public ICommand CloseCommand => new BaseCommand(HideForm);

        public ICommand ClosePoolCommand => new BaseCommand(ClosePool);

        public string CodePage
        {
            get => codePage;

            // Re-entrancy is bounded: setting SelectedIndexCodePage writes CodePage back with the
            // same string, and because codePage already holds it the inner call does nothing.
            set
            {
                try
                {
                    if (value != codePage)
                    {
                        codePage = value;
                        // Maps the text onto the dictionary's key order. If CodePageList had keys
                        // 1250, 1252, 65001, then "1252" selects index 1; text that is not a
                        // listed key clears the selection to -1.
                        if (int.TryParse(codePage, out int codePageInt) && CodePageList.ContainsKey(codePageInt))
                        {
                            SelectedIndexCodePage = Array.IndexOf(CodePageList.Keys.ToArray(), codePageInt);
                        }
                        else
                        {
                            SelectedIndexCodePage = -1;
                        }

                        // Needs a valid SelectedProfile, since Profiles is indexed with it. If
                        // this write or int.Parse on the next line throws, the catch only raises
                        // the notification: the field keeps the new text and the later steps are
                        // skipped.
                        ProfileSettingsHelper.SaveOneProperty(Profiles[SelectedProfile].Path, nameof(CodePage), value);
                        ProfileConfiguration.CurrentProfile.CodePage = int.Parse(value);
                        OnPropertyChanged(nameof(CodePage));
                    }
                }
                catch
                {
                    // Makes the view re-read CodePage after a failed save or parse.
                    OnPropertyChanged(nameof(CodePage));
                }
            }
        }

        public Dictionary<int, string> CodePageList => SnapshotConfiguration.CodePageList;

        /// <summary>
        /// Not owned by this class. Each read goes through PackageContextManager to the current
        /// context, so the view follows whatever context GetContext returns.
        /// </summary>
        public DispatchedObservableCollection<MonitoringFile> DetectedMsi => PackageContextManager.Instance.GetContext().DetectedMsi;

        public string DifFileFolderForBinding
        {
            get => difFileFolderForBinding;

            set
            {
                if (difFileFolderForBinding != value)
                {
                    difFileFolderForBinding = value;
                    OnPropertyChanged(nameof(DifFileFolderForBinding));
                }
            }
        }

        public string DifFileFolderPath
        {
            get => difFileFolderPath;

            // Rebuilds the full diff location before notifying, so bindings that read
            // DiffFileLocation see the new folder. Both this setter and the DifFileName setter
            // need a non-null current value because they call Equals on the field.
            set
            {
                if (!difFileFolderPath.Equals(value))
                {
                    difFileFolderPath = value;
                    RebuildDifLocationPath();
                    OnPropertyChanged(nameof(DifFileFolderPath));
                }
            }
        }

        public string DifFileName
        {
            get => difFileName;

            set
            {
                if (!difFileName.Equals(value))
                {
                    difFileName = value;
                    RebuildDifLocationPath();
                    OnPropertyChanged(nameof(DifFileName));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value determining whether diffFileLocation is a valid xml file
        /// </summary>
        public bool DiffFileIsXml
        {
            get => diffFileIsXml;

            set
            {
                if (value != diffFileIsXml)
                {
                    diffFileIsXml = value;
                    OnPropertyChanged(nameof(DiffFileIsXml));
                }
            }
        }

        /// <summary>
        /// Gets or sets the location of diffFile
        /// </summary>
        public string DiffFileLocation
        {
            get => diffFileLocation;

            // There is no direct notification here. UpdateLocations splits the value into name and
            // folders, validates it and raises DiffFileLocation through UpdateBindings.
            set
            {
                if (value == diffFileLocation)
                {
                    return;
                }

                diffFileLocation = value;
                UpdateLocations();
            }
        }

        public bool DockuGenerator
        {
            get => StartICMCreator;
            // StartICMCreator is a shared static flag. Setting this property also starts or stops
            // the tool through the shared model.
            set
            {
                StartICMCreator = value;

                if (value)
                {
                    WaitingForUserActionModel.DoStartIcmCreator();
                }
                else
                {
                    WaitingForUserActionModel.DoStopIcmCreator();
                }
                OnPropertyChanged(new PropertyChangedEventArgs("DockuGenerator"));
            }
        }

        public ICommand DragInstallationFileCommand => new BaseCommand(DragInstallationFile);

        public int FilterDetectMsiIndex
        {
            get => filterDetectMsiIndex;
            set
            {
                if (value != filterDetectMsiIndex)
                {
                    filterDetectMsiIndex = value;
                    OnPropertyChanged(nameof(FilterDetectMsiIndex));
                }
            }
        }

        public ICommand FinishMonitoring => new BaseCommand(SetupFinished);

        public string FirstSnapshotLocation
        {
            get => GeneralConfiguration.FirstSnapshotLocation;

            // Stored in GeneralConfiguration, so the choice is shared beyond this view model. Only
            // the folder part is checked: C:\Snaps\a.mgsn counts as valid, and whether the file
            // exists is not checked.
            set
            {
                if (value != GeneralConfiguration.FirstSnapshotLocation)
                {
                    GeneralConfiguration.FirstSnapshotLocation = value;
                    var dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(value);
                    firstSnapshotLocationIsValid = !string.IsNullOrEmpty(dir);
                    // CanCompare depends on this flag, so it is notified alongside the location
                    // itself.
                    OnPropertyChanged(nameof(CanCompare));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(FirstSnapshotLocation)));
                }
            }
        }

        public SynchronizedObservableCollection<MonitoringFile> FoundFiles => PackageContextManager.Instance.GetContext().FoundFiles;

        /// <summary>
        /// Reads and writes the static InstallPath setting rather than a field of this class.
        /// </summary>
        public string InstallationFile
        {
            get => InstallPath;

            set
            {
                InstallPath = value;
                OnPropertyChanged(new PropertyChangedEventArgs("InstallationFile"));

            }
        }

        public bool IsDiffFileExists
        {
            get => isDiffFileExists;

            set
            {
                if (value != isDiffFileExists)
                {
                    isDiffFileExists = value;
                    OnPropertyChanged(nameof(IsDiffFileExists));
                }
            }
        }

        public bool IsDockuGeneratorAvailible => ICMCreatorTool.Instance.IsAvailible;

        /// <summary>
        /// Gets a value determining whether a folder with the entered package name already exists
        /// </summary>
        public bool IsFolderExist
        {
            // This getter has a side effect: it also updates IsIncorrectPackageName. The branches
            // are checked in order: empty name, then invalid path or file-name characters, then
            // whether PackagePath exists on disk.
            get
            {
                if (string.IsNullOrEmpty(PackageName))
                {
                    isFolderExist = false;
                    IsIncorrectPackageName = false;
                }
                else if (PackageName.Any(ch => Path.GetInvalidFileNameChars().Contains(ch) ||
                                               Path.GetInvalidPathChars().Contains(ch)))
                {
                    isFolderExist = false;
                    IsIncorrectPackageName = true;
                }
                else if (ZlpIOHelper.DirectoryExists(PackagePath))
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

        public bool IsIncorrectMstFileName
        {
            // Kept on the package context, like the MST path and name below, so the values survive
            // while the context does.
            get => PackageContextManager.Instance.GetContext().IsIncorrectMstFileName;

            set
            {
                PackageContextManager.Instance.GetContext().IsIncorrectMstFileName = value;
                OnPropertyChanged(nameof(IsIncorrectMstFileName));
            }
        }

        public bool IsIncorrectPackageName
        {
            get => isIncorrectPackageName;
            set
            {
                if (value != isIncorrectPackageName)
                {
                    isIncorrectPackageName = value;
                    OnPropertyChanged(nameof(IsIncorrectPackageName));
                }
            }
        }

        public bool IsNotificationPresent => IsValidationProblemsPresent();

        public bool IsPackageFolderExist => ZlpIOHelper.DirectoryExists(DifFileFolderForBinding);

        /// <summary>
        /// Both length checks use the same limit. DifFileName is the bare name, while
        /// DiffFileLocation is the full path including folders and extension.
        /// </summary>
        public bool IsPackageNameTooLong => DifFileName.Length > GeneralConfiguration.MaxLenghtFileFolderName;

        public bool IsPackagePathTooLong => DiffFileLocation.Length > GeneralConfiguration.MaxLenghtFileFolderName;

        public bool IsShowPackageNameWarning
        {
            get => BusinessLayer.Configurations.GeneralConfiguration.IsShowPackageNameWarning;
            set
            {
                if (value != BusinessLayer.Configurations.GeneralConfiguration.IsShowPackageNameWarning)
                {
                    BusinessLayer.Configurations.GeneralConfiguration.IsShowPackageNameWarning = value;
                    OnPropertyChanged(nameof(IsShowPackageNameWarning));
                }
            }
        }

        public WaitMonitoringWrapper MonitoringWrapper { get; set; }

        public string MstFileName
        {
            get => PackageContextManager.Instance.GetContext().MstFileName;

            set
            {
                PackageContextManager.Instance.GetContext().MstFileName = value;
                OnPropertyChanged(nameof(MstFileName));
            }
        }

        public string MstFilePath
        {
            get => PackageContextManager.Instance.GetContext().MstFilePath;

            set
            {
                PackageContextManager.Instance.GetContext().MstFilePath = value;
                OnPropertyChanged(nameof(MstFilePath));
            }
        }

        public ICommand NextCommand => new BaseCommand(Next);

        public ICommand OpenDocuGeneratorSiteCommand => new BaseCommand(o => { ValvinexMessageBox.Show(Messages.GetText("DocuGeneratorRequiredDilogMessage")); });
        public ICommand OpenLogFileCommand => new BaseCommand(OpenLogFile);

        public ICommand OpenSettingsCommand => new BaseCommand(OpenSettings);

        public string PackagePath => ZlpPathHelper.Combine(PackageFolder, GeneralConfiguration.PackageName);

        public abstract string PackageName { get; set; }
        public DispatchedObservableCollection<Profile> Profiles { get; set; }

        /// <summary>
        /// In SysTracer mode no snapshots are taken here, so only comparison steps count. Otherwise
        /// snapshot and compare progress add up; for example 30 of 100 snapshot steps plus 10 of 50
        /// compare steps gives 40 of 150.
        /// </summary>
        public int ProgressCurrent
        {
            get
            {
                if (Context.IsSysTracer)
                {
                    return ProgressState.FinishedCompareNum;
                }

                return ProgressState.FinishedNum + ProgressState.FinishedCompareNum;
            }
        }

        public int ProgressMaximum
        {
            get
            {
                if (Context.IsSysTracer)
                {
                    return ProgressState.TotalCompareNum;
                }

                return ProgressState.TotalSnapshotNum + ProgressState.TotalCompareNum;
            }
        }

        public ICommand RunCommand => new BaseCommand(RunInstallation);

        public ICommand RunExplorerAtComboBoxCommand => new BaseCommand(RunExplorerAtComboBox);

        public ICommand RunExplorerAtCommand => new BaseCommand(RunExplorerAt);

        public string SecondProcessTime
        {
            get => secondProcessTime;

            set
            {
                if (value != secondProcessTime)
                {
                    secondProcessTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SecondProcessTime)));
                }
            }
        }

        public string SecondProgressBarText
        {
            // Chooses the text by phase. Before the snapshot is complete it shows the snapshot
            // status; after that it shows the compare status. In each phase, a non-empty
            // ScanningItems list is listed by name after the label, and an empty one shows the
            // label followed by an ellipsis.
            get
            {
                if (!Context.IsSnapShotComplited)
                {
                    if (ProgressState.IsSnapshotFinished)
                    {
                        return Messages.GetText("Snapshot_is_done");
                    }

                    if (!ProgressState.ScanningItems.Any())
                    {
                        return $"{Messages.GetText("Scanning")} ...";
                    }

                    return Messages.GetText("Scanning") + string.Join(", ", ProgressState.ScanningItems.Select(item => item.Name));
                }

                if (Context.IsCompareComplited)
                {
                    return Messages.GetText("Comparing_is_done");
                }

                if (!ProgressState.ScanningItems.Any())
                {
                    return $"{Messages.GetText("Comparing")} ...";
                }

                return Messages.GetText("Comparing") + string.Join(", ", ProgressState.ScanningItems.Select(item => item.Name));
            }
        }

        public string SecondSnapshotLocation
        {
            get => GeneralConfiguration.SecondSnapshotLocation;

            set
            {
                // Same rule as FirstSnapshotLocation: valid means the value has a non-empty folder
                // part. CanCompare is notified with it.
                if (value != GeneralConfiguration.SecondSnapshotLocation)
                {
                    GeneralConfiguration.SecondSnapshotLocation = value;
                    var dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(value);
                    secondSnapshotLocationIsValid = dir != null && !string.IsNullOrEmpty(dir);
                    OnPropertyChanged(nameof(CanCompare));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SecondSnapshotLocation)));
                }
            }
        }

        public ICommand SelectBasicMsiFileCommand => new BaseCommand(SelectBasicMsiFile);

        public int SelectedDetectedMsi
        {
            get => selectedDetectedMsi;

            // Setting -1 clears the MST path, the MST name and the vendor MSI name, then returns
            // without raising a notification.
            set
            {
                if (value != selectedDetectedMsi)
                {
                    if (value == -1)
                    {
                        MstFilePath = string.Empty;
                        MstFileName = string.Empty;
                        VendorMsiFileName = string.Empty;
                        selectedDetectedMsi = value;
                        return;
                    }

                    bool isCustomName;

                    // Decides whether the user renamed the MST. With vendor C:\t\app.msi, an MST
                    // named app.mst has the same base name and is replaced by the new MSI's name;
                    // custom.mst differs and is kept. Any exception during the comparison is
                    // logged and treated as "not custom".
                    try
                    {
                        isCustomName = !string.IsNullOrEmpty(MstFileName)
                                       && !string.IsNullOrEmpty(VendorMsiFileName)
                                       && !GetFileNameWithoutExtension(MstFileName).Equals(GetFileNameWithoutExtension(VendorMsiFileName));
                    }
                    catch (Exception exception)
                    {
                        isCustomName = false;
                        Logger.Log(LogLevel.Error, exception, exception.Message);
                    }

                    // The field is set before DetectedMsi is indexed through the property, so the
                    // index must be within DetectedMsi.
                    selectedDetectedMsi = value;
                    VendorMsiFileName = DetectedMsi[SelectedDetectedMsi].FoundMsiFile.TempPath;
                    // The default MST sits beside the MSI's temporary copy under the same name,
                    // for example C:\t\app.msi gives C:\t\app.mst.
                    MstFilePath = ZlpPathHelper.ChangeExtension(VendorMsiFileName, ".mst");

                    MstFileName = isCustomName ? MstFileName : ZlpPathHelper.GetFileNameFromFilePath(MstFilePath);

                    OnPropertyChanged(nameof(SelectedDetectedMsi));
                }
            }
        }

        public int SelectedFirstSnapshot
        {
            get => selectedFirstSnapshot;
            set
            {
                if (value != selectedFirstSnapshot)
                {
                    selectedFirstSnapshot = value;
                    // An index outside the list still updates the selection but leaves the stored
                    // snapshot location unchanged.
                    if (selectedFirstSnapshot > -1 && selectedFirstSnapshot <= SnapShotList.Count - 1)
                    {
                        FirstSnapshotLocation = SnapShotList[value].FullName;
                    }

                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedFirstSnapshot)));
                }
            }
        }

        public int SelectedIndexCodePage
        {
            get => selectedIndexCodePage;
            set
            {
                if (value != selectedIndexCodePage)
                {
                    selectedIndexCodePage = value;
                    // ElementAt follows the same key enumeration order that the CodePage setter
                    // uses through Keys.ToArray, so index and code page map to each other
                    // consistently.
                    if (selectedIndexCodePage != -1)
                    {
                        CodePage = CodePageList.Keys.ElementAt(selectedIndexCodePage).ToString(CultureInfo.InvariantCulture);
                    }

                    OnPropertyChanged(nameof(SelectedIndexCodePage));
                }
            }
        }

        public int SelectedProfile
        {
            get => selectedProfile;
            set
            {
                // The notification is raised before the -1 check, so clearing the selection is
                // still shown in the view.
                if (value == selectedProfile)
                {
                    return;
                }

                selectedProfile = value;
                OnPropertyChanged(nameof(SelectedProfile));
                if (value == -1)
                {
                    return;
                }

                // Selecting a profile makes it the default, loads its configuration as the current
                // profile, saves the per-user settings, then pushes its values into the
                // TransformUpdate and CodePage properties.
                DefaultProfileName = Profiles[value].Name;
                SetCurrentPropfile(new ProfileConfiguration(DefaultProfileName));

                SavePerUserConfig();
                LoadProfilesData();
            }
        }

        public int SelectedSecondSnapshot
        {
            get => selectedSecondSnapshot;
            set
            {
                if (value != selectedSecondSnapshot)
                {
                    selectedSecondSnapshot = value;
                    if (selectedSecondSnapshot > -1 && selectedSecondSnapshot <= SnapShotList.Count - 1)
                    {
                        SecondSnapshotLocation = SnapShotList[value].FullName;
                    }

                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedSecondSnapshot)));
                }
            }
        }

        public ICommand SetupFinishedCommand => new BaseCommand(SetupFinished);

        /// <value>
        ///     Gets or sets a value determining whether the setup is loading
        /// </value>
        public bool SetupIsLoading
        {
            get => setupIsLoading;

            set
            {
                if (value != setupIsLoading)
                {
                    setupIsLoading = value;
                    OnPropertyChanged(nameof(SetupIsLoading));
                }
            }
        }

        public DispatchedObservableCollection<ZlpFileInfo> SnapShotList
        {
            get => snapShotList;

            set
            {
                snapShotList = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SnapShotList)));
            }
        }

        public WaitSnapshotWrapper SnapshotWrapper { get; set; }

        public ICommand SysTracerDialogCommand => new BaseCommand(SysTracerDialog);

        /// <summary>
        /// Gets TempUri of project
        /// </summary>
        public string TempUri => "C:\\Temp";

        public bool TransformUpdateAddFiles
        {
            get => transformUpdateAddFiles;
            set
            {
                // Each TransformUpdate setter follows this pattern. It runs only on a real change,
                // writes the value to the selected profile's file in invariant form, then updates
                // the in-memory option map. It requires SelectedProfile to be a valid index.
                if (value != transformUpdateAddFiles)
                {
                    transformUpdateAddFiles = value;
                    ProfileSettingsHelper.SaveOneProperty(Profiles[SelectedProfile].Path, nameof(TransformUpdateAddFiles), value.ToString(CultureInfo.InvariantCulture));
                    CurrentProfile.TransformUpdateOptions[TransformUpdate.AddFiles] = value;
                    OnPropertyChanged(nameof(TransformUpdateAddFiles));
                }
            }
        }

        public bool TransformUpdateAddRegistry
        {
            get => transformUpdateAddRegistry;
            set
            {
                if (value != transformUpdateAddRegistry)
                {
                    transformUpdateAddRegistry = value;
                    ProfileSettingsHelper.SaveOneProperty(Profiles[SelectedProfile].Path, nameof(TransformUpdateAddRegistry), value.ToString(CultureInfo.InvariantCulture));
                    CurrentProfile.TransformUpdateOptions[TransformUpdate.AddRegistry] = value;
                    OnPropertyChanged(nameof(TransformUpdateAddRegistry));
                }
            }
        }

        public bool TransformUpdateFeatures
        {
            get => transformUpdateFeatures;
            set
            {
                if (value != transformUpdateFeatures)
                {
                    transformUpdateFeatures = value;
                    ProfileSettingsHelper.SaveOneProperty(Profiles[SelectedProfile].Path, nameof(TransformUpdateFeatures), value.ToString(CultureInfo.InvariantCulture));
                    CurrentProfile.TransformUpdateOptions[TransformUpdate.Features] = value;
                    OnPropertyChanged(nameof(TransformUpdateFeatures));
                }
            }
        }

        public bool TransformUpdateProperties
        {
            get => transformUpdateProperties;
            set
            {
                if (value != transformUpdateProperties)
                {
                    transformUpdateProperties = value;
                    ProfileSettingsHelper.SaveOneProperty(Profiles[SelectedProfile].Path, nameof(TransformUpdateProperties), value.ToString(CultureInfo.InvariantCulture));
                    CurrentProfile.TransformUpdateOptions[TransformUpdate.Properties] = value;
                    OnPropertyChanged(nameof(TransformUpdateProperties));
                }
            }
        }

        public bool TransformUpdateUpdateFiles
        {
            get => transformUpdateUpdateFiles;
            set
            {
                if (value != transformUpdateUpdateFiles)
                {
                    transformUpdateUpdateFiles = value;
                    ProfileSettingsHelper.SaveOneProperty(Profiles[SelectedProfile].Path, nameof(TransformUpdateUpdateFiles), value.ToString(CultureInfo.InvariantCulture));
                    CurrentProfile.TransformUpdateOptions[TransformUpdate.UpdateFiles] = value;
                    OnPropertyChanged(nameof(TransformUpdateUpdateFiles));
                }
            }
        }

        public bool TransformUpdateUpdateRegistry
        {
            get => transformUpdateUpdateRegistry;
            set
            {
                if (value != transformUpdateUpdateRegistry)
                {
                    transformUpdateUpdateRegistry = value;
                    ProfileSettingsHelper.SaveOneProperty(Profiles[SelectedProfile].Path, nameof(TransformUpdateUpdateRegistry), value.ToString(CultureInfo.InvariantCulture));
                    CurrentProfile.TransformUpdateOptions[TransformUpdate.UpdateRegistry] = value;
                    OnPropertyChanged(nameof(TransformUpdateUpdateRegistry));
                }
            }
        }

        public WaitingForUserActionModel WaitingForUserActionModel => WaitingForUserActionModelStaticInstance;

        public static WaitingForUserActionModel WaitingForUserActionModelStaticInstance { get; set; }

        public string WindowTitle
        {
            get
            {
                // Any packaging method other than Snapshotting or Monitoring falls to the default
                // title.
                switch (ExternalSnapshotTool.PackagingMethod)
                {
                    case PackagingMethodEnum.Snapshotting:
                        return Messages.GetText("CreatePackageSnapshottingTitle");

                    case PackagingMethodEnum.Monitoring:
                        return Messages.GetText("CreatePackageMonitoringTitle");

                    default:
                        return Messages.GetText("CreatePackageCompareSnapshotsTitle");
                }
            }
        }

        public bool WorningDiffFileVisibility
        {
            get => worningDiffFileVisibility;
            set
            {
                if (value != worningDiffFileVisibility)
                {
                    worningDiffFileVisibility = value;
                    OnPropertyChanged(nameof(WorningDiffFileVisibility));
                }
            }
        }

        /// <summary>
        /// Opens Explorer at the nearest existing folder for a path and selects the file when it
        /// exists. For C:\Pkgs\App\App.mgp, the path becomes C:\Pkgs\App\ and Explorer is started
        /// with /select on the file if it is there.
        /// </summary>
        public void RunExplorerAt(object args)
        {
            var folder = args as string;

            if (string.IsNullOrEmpty(folder))
            {
                return;
            }

            string fileName = ZlpPathHelper.GetFileNameFromFilePath(folder);
            string path;

            // An empty file name means the argument is taken as a folder path as a whole.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = string.Empty;
                path = folder;
            }
            else
            {
                int lastBackslashIndex = folder.LastIndexOf('\\');
                // A name without any backslash is resolved against the folder of the configured
                // diff file location.
                path = lastBackslashIndex != -1 ? folder.Substring(0, lastBackslashIndex + 1) : ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) + "\\";
            }

            // A last segment without an extension, such as App in C:\Pkgs\App, is treated as a
            // folder and appended to the path.
            if (fileName == GetFileNameWithoutExtension(folder))
            {
                path = ZlpPathHelper.Combine(path, fileName);
            }

            // Walks up to the first existing ancestor. It stops when taking the parent no longer
            // changes the path, so it cannot loop forever.
            while (!string.Equals(path, ZlpPathHelper.GetDirectoryPathNameFromFilePath(path)) &&
                   !ZlpIOHelper.DirectoryExists(path))
            {
                path = ZlpPathHelper.GetDirectoryPathNameFromFilePath(path);
            }

            // Explorer is launched only if the original argument or the resolved folder exists;
            // otherwise nothing happens.
            if (ZlpIOHelper.DirectoryExists(folder) || ZlpIOHelper.DirectoryExists(path) || ZlpIOHelper.FileExists(folder))
            {
                var explorer = new System.Diagnostics.Process();
                explorer.StartInfo.FileName = "explorer.exe";
                string fullPath = ZlpPathHelper.Combine(path, fileName);

                if (fileName != string.Empty && ZlpIOHelper.FileExists(fullPath))
                {
                    explorer.StartInfo.Arguments = @"/select," + fullPath;
                }
                else
                {
                    explorer.StartInfo.Arguments = path;
                }

                explorer.Start();
                // Close releases this Process object's resources; the Explorer window keeps
                // running.
                explorer.Close();
            }
        }

        /// <summary>
        /// Runs about once a second from RunFileStatusUpdateLoop; data is ignored. Logs are handled
        /// first, because pairing a log with its MSI removes the log entry and marks the MSI as
        /// installing before the MSI pass and CopyFoundFiles look at it.
        /// </summary>
        public void UpdateStatus(object data)
        {
            try
            {
                lock (updateFoundFilesSync)
                {
                    if (!FoundFiles.Any())
                    {
                        return;
                    }

                    // The filtered lists are copied with ToList, so ProcessLogFole can remove
                    // entries from FoundFiles while iterating its own list.
                    var logs = FoundFiles.Where(item => item.IsLog).ToList();
                    ProcessLogFole(logs);

                    var msis = FoundFiles.Where(item => item.IsMsi).ToList();
                    UpdateMsiFilesProperty(msis);

                    CopyFoundFiles();
                }
            }
            catch (Exception exception)
            {
                // Every exception is logged and swallowed, so one bad pass does not end the
                // polling loop.
                Logger.Log(LogLevel.Error, exception, exception.Message);
            }
        }

        /// <summary>
        /// Builds the default diff file path. For example, StaticPackageName "App" and
        /// PackageFolder C:\Pkgs give C:\Pkgs\App\App.mgp. An empty package name uses "diffFile"
        /// instead.
        /// </summary>
        public void UpdateDiffFileLocation()
        {
            var packageWrapper = GetWrapper(FormName.SelectMode) as SelectModeWrapper;

            // Each assignment to DiffFileLocation runs UpdateLocations, so intermediate values
            // such as the bare name are validated too; only the last assignment determines the
            // final state.
            DiffFileLocation = !string.IsNullOrEmpty(StaticPackageName) ? StaticPackageName : "diffFile";

            if (packageWrapper != null)
            {
                // Only when a SelectModeWrapper is registered is the name passed through
                // Helper.DefaultNotExistingName with PackageFolder before it is combined.
                DiffFileLocation = Helper.DefaultNotExistingName(PackageFolder, DiffFileLocation);
            }

            DiffFileLocation = ZlpPathHelper.Combine(PackageFolder, DiffFileLocation, DiffFileLocation + ".mgp");
        }

        /// <summary>
        /// Stops any previous status loop first, so repeated calls do not leave two loops polling
        /// the same list.
        /// </summary>
        public void StartMonitoring()
        {
            StopFileStatusUpdate();
            Context.HasError = false;
            OnPropertyChanged("WindowTitle");
            OnPropertyChanged(nameof(DockuGenerator));
            OnPropertyChanged(nameof(PackageName));
            OnPropertyChanged(nameof(InstallationFile));
            OnPropertyChanged(nameof(IsShowPackageNameWarning));
            OnPropertyChanged(nameof(IsFolderExist));
            OnPropertyChanged(nameof(Context));
            if (Context.IsSysTracer)
            {
                DispatchedObservableCollection<ZlpFileInfo> snapshots = new DispatchedObservableCollection<ZlpFileInfo>();
                var info = new ZlpDirectoryInfo(SnapShotFolderSysTracer);
                foreach (ZlpFileInfo f in info.GetFiles("*.*"))
                {
                    if (f.Name.ToLower().EndsWith(".mgsn"))
                    {
                        snapshots.Add(f);
                    }
                }
                // Newest first. With snapshots written at 10:00 and 11:00, index 1 (10:00) becomes
                // the first snapshot and index 0 (11:00) the second, so the comparison runs from
                // older to newer.
                SnapShotList = new DispatchedObservableCollection<ZlpFileInfo>(snapshots.OrderByDescending(el => el.LastWriteTime));

                if (SnapShotList.Count > 1)
                {
                    SelectedFirstSnapshot = 1;
                    SelectedSecondSnapshot = 0;
                }
            }

            UpdateDiffFileLocation();
            OnPropertyChanged("CanCompare");
            OnPropertyChanged(nameof(DifFileFolderPath));
            OnPropertyChanged(nameof(DifFileName));
            Context.IsProcessStarted = false;
            Context.IsSnapShotComplited = false;
            Context.IsCompareComplited = false;
            // The action runs UpdateProgressProperties, which polls until the comparison completes
            // or AbortSnapshoting is set, so invoking the action blocks its caller for that whole
            // time.
            WaitingForUserActionModel.UpdatePropertiesAction = () =>
            {
                int current, max, scanningItems;
                UpdateProgressProperties(out current, out max, out scanningItems);
            };
            // SysTracer mode ends here: no file watching, no MSI logging and no status loop are
            // started, and SetupIsLoading is left as it is.
            if (Context.IsSysTracer)
            {
                return;
            }
            SetupIsLoading = false;

            var form = GetWrapper(FormName.InstallationMonitoring) as InstallationMonitoringWrapper;

            // The RunOnce key is created only for snapshot-based packaging; SetupFinished removes
            // it through RemoveRunOnceKey.
            if (form != null && PackagingMethod == PackagingMethodEnum.Snapshotting)
            {
                form.CreateRunOnceKey();
            }

            FoundFiles.Clear();

            // When MSI monitoring is on, logging is enabled and the watched directories come from
            // the shared model. After a reboot, the persisted found list is loaded back into
            // FoundFiles.
            if (MonitoringMsi)
            {
                RegistryHelper.EnableMsiLogging();
                var directoriesToMonitor = WaitingForUserActionModel.GetMonitoringList();
                FileSystemMonitor.Instance.StartMonitoring(directoriesToMonitor);
                FoundFiles.CollectionChanged += FoundFilesCollectionChanged;
                if (IsRebooted)
                {
                    WaitingForUserActionModel.LoadFoundList();
                }
            }
            
            // The loop receives the token by value, not the field, so it keeps watching its own
            // source even after the field is replaced or set to null.
            tokenSource = new CancellationTokenSource();
            var token = tokenSource.Token;
            Task.Factory.StartNew(() => RunFileStatusUpdateLoop(token), token);
        }

        /// <summary>
        /// Prepares the slot for the second snapshot and returns true in either branch. A missing
        /// or empty snapshot2.mgsn triggers the tool's cleanup for index 2; an existing one is
        /// deleted, and a failed delete is only logged.
        /// </summary>
        protected static bool Snap2Existing()
        {
            var snapshot2 = ZlpPathHelper.Combine(SnapShotFolder, "snapshot2.mgsn");

            if (!ZlpIOHelper.FileExists(snapshot2) || (new ZlpFileInfo(snapshot2).Length <= 0))
            {
                using (new OverrideCursor(Cursors.Wait))
                {
                    ExternalSnapshotTool.Current.CleanUp(SnapShotFolder, 2);
                }

                return true;
            }

            using (new OverrideCursor(Cursors.Wait))
            {
                try
                {
                    ZlpIOHelper.DeleteFile(snapshot2);
                }
                catch
                {
                    Logger.Log(LogLevel.Error, $"Can't delete existing snapshot: {snapshot2}");
                }
            }

            return true;
        }

        protected void ClosePool(object args)
        {
            // Cancels a running background worker. It then sets AbortSnapshoting, which also ends
            // the UpdateProgressProperties polling loop, and closes the form.
            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
            }
            AbortSnapshoting = true;
            Close();
        }

        /// <summary>
        /// Runs on every status pass. A copied MSI that the model reports as installed is marked
        /// Installed and the list is persisted. An MSI still Installing whose cabs are not yet
        /// rechecked gets a background cab copy.
        /// </summary>
        protected void CopyFoundFiles()
        {
            foreach (var activeFoundFile in FoundFiles)
            {
                if (activeFoundFile.IsMsi && activeFoundFile.State != MonitoringFile.MsiState.Installed && activeFoundFile.FoundMsiFile.IsCopied && WaitingForUserActionModel.IsMsiInstalled(activeFoundFile.FoundMsiFile))
                {
                    activeFoundFile.State = MonitoringFile.MsiState.Installed;
                    WaitingForUserActionModel.PersistFoundList();
                }

                if (activeFoundFile.IsMsi && activeFoundFile.State == MonitoringFile.MsiState.Installing && !activeFoundFile.FoundMsiFile.IsCabsRechecked)
                {
                    // The task is started and not awaited, so the status pass continues while cab
                    // files are copied.
                    var task = new Task(sourceFile =>
                    {
                        WaitingForUserActionModel.CopyCabFiles(sourceFile as MonitoringFile);
                    }, activeFoundFile);
                    task.Start();
                }
            }
        }

        /// <summary>
        /// Final copy of the user-checked found files. For an MSI with a log, its properties are
        /// captured into VendorMSIsProperties under its MsiName, replacing any earlier entry,
        /// before the copy task starts.
        /// </summary>
        protected void CopyFoundFiles(out string oldLocationFoundFiles)
        {
            Logger.Log(LogLevel.Debug, "CopyFoundFiles invoked");
            foreach (MonitoringFile activeFoundFile in FoundFiles.Where(item => item.IsChecked))
            {
                if (activeFoundFile.IsMsi && activeFoundFile.HasLog)
                {
                    VendorMSIsProperties[activeFoundFile.MsiName] = new Dictionary<string, string>(activeFoundFile.GetPropertiesBeforeCopying(true,
                                                                                                               overwrite: true));
                }

                // Copy tasks are started without waiting, so this method returns before the files
                // reach the persist directory.
                var task = new Task(sourceFile =>
                {
                    MonitoringWrapper.CopyMonitoringFiles(sourceFile as MonitoringFile, GetPersistDir());
                }, activeFoundFile);
                task.Start();
            }

            // The found-files list kept in the snapshot folder is deleted here; its path is
            // returned to the caller through the out parameter.
            oldLocationFoundFiles = Path.Combine(SnapShotFolder, GeneralConfiguration.FoundFilesFileName);

            if (ZlpIOHelper.FileExists(oldLocationFoundFiles))
            {
                ZlpIOHelper.DeleteFile(oldLocationFoundFiles);
            }
        }

        /// <summary>
        /// Static event handler for both MSI and log files. It wraps the found file in a
        /// MonitoringFile that is checked by default and fills the MSI or log slot depending on
        /// IsMsi.
        /// </summary>
        protected static void FileAdded(FileSystemMonitor.FoundFile file)
        {
            try
            {
                var msiFile = new MonitoringFile { IsChecked = true };

                if (file.IsMsi)
                {
                    msiFile.FoundMsiFile = file;
                }
                else
                {
                    msiFile.FoundLogFile = file;
                }

                // The add and the persist run under one lock, so the persisted list includes the
                // entry just added. Any exception is logged, so it does not escape the watcher's
                // event.
                lock (lockAddObj)
                {
                    PackageContextManager.Instance.GetContext().FoundFiles.Add(msiFile);

                    WaitingForUserActionModelStaticInstance.PersistFoundList();
                }
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, "FileAdded handler failed");
            }
        }

        /// <summary>
        /// Rebuilds DetectedMsi from scratch out of the checked MSI entries. With none checked, the
        /// list is simply left empty.
        /// </summary>
        protected void FillDetectedMsiList()
        {
            DetectedMsi.Clear();

            var includedMsi = FoundFiles.Where(item => item.IsMsi && item.IsChecked).ToList();
            if (includedMsi.Any())
            {
                LoadMsiProperties(includedMsi);
            }
        }

        /// <summary>
        /// Copies the first profile shipped with the application to the profiles folder and selects it
        /// </summary>
        /// <returns>true if a profile was found or loading failed</returns>
        protected bool FindProfiles()
        {
            // Only the first file with the exact lowercase extension ".profile" is copied,
            // overwriting any existing file of that name, and becomes selection 0. Returning true
            // on an exception keeps UpdateProfileList from choosing a selection of its own.
            string destFileName;
            try
            {
                ZlpDirectoryInfo dir = new ZlpDirectoryInfo(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles"));
                foreach (ZlpFileInfo file in dir.GetFiles("*.*"))
                {
                    if ((file.Extension != null) && file.Extension.Equals(".profile"))
                    {
                        destFileName = file.Name;
                        if (destFileName != null)
                        {
                            ZlpIOHelper.CopyFile(file.FullName, ZlpPathHelper.Combine(ProfilesFolder, destFileName), true);
                            Profiles.Add(new Profile(ZlpPathHelper.Combine(ProfilesFolder, destFileName)));
                            SelectedProfile = 0;
                            return true;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, exception.Message);
                SelectedProfile = -1;
                return true;
            }

            return false;
        }

        protected void FoundFilesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any change that leaves at least one found file switches the filter to index 1; an
            // emptied list leaves the filter unchanged.
            if (FoundFiles.Any())
            {
                FilterDetectMsiIndex = 1;
            }
        }

        protected void HideForm(object args)
        {
            // While the worker is busy it is only cancelled; otherwise the wizard returns to the
            // SelectMode form. AbortSnapshoting is set in both cases.
            if (Pools.BackgroundWorker != null && Pools.BackgroundWorker.IsBusy)
            {
                Pools.BackgroundWorker.CancelAsync();
            }
            else
            {
                Show(FormName.SelectMode);
            }

            AbortSnapshoting = true;
        }

        protected bool IsValidationProblemsPresent()
        {
            // True if any one check fails. !DiffFileIsXml holds when the extension is neither .xml
            // nor .mgp, because UpdateLocations sets that flag from the same test.
            return (!DiffFileIsXml) ||
                   IsDiffFileExists ||
                   WorningDiffFileVisibility ||
                   IsPackageNameTooLong ||
                   IsPackagePathTooLong;
        }

        /// <summary>
        /// Adds every included MSI, then chooses one to select. The first choice is copied, logged
        /// and not corrupted; failing that, copied and not corrupted. Returns null and leaves the
        /// selection unchanged when none qualifies.
        /// </summary>
        protected MonitoringFile LoadMsiProperties(List<MonitoringFile> includedMsi)
        {
            foreach (var msiFile in includedMsi)
            {
                msiFile.IsAddedDuringMonitoring = true;
                DetectedMsi.Add(msiFile);
            }

            var topMsi = DetectedMsi.FirstOrDefault(el => el.IsCopied && el.HasLog && !el.IsCorrupted)
                         ?? DetectedMsi.FirstOrDefault(el => el.IsCopied && !el.IsCorrupted);
            if (topMsi != null)
            {
                topMsi.LoadProperties(false);
                // The vendor name is set before the selection, so the custom-name check in
                // SelectedDetectedMsi compares the current MST name against this MSI.
                VendorMsiFileName = topMsi.FoundMsiFile.TempPath;
                SelectedDetectedMsi = DetectedMsi.IndexOf(topMsi);
            }
            return topMsi;
        }

        protected void LoadProfilesData()
        {
            // Pushes the current profile's values through the setters, which write back to the
            // profile file only when a value differs from the field. The setters index Profiles,
            // so a valid SelectedProfile is required.
            TransformUpdateProperties = CurrentProfile.TransformUpdateOptions[TransformUpdate.Properties];
            TransformUpdateFeatures = CurrentProfile.TransformUpdateOptions[TransformUpdate.Features];
            TransformUpdateUpdateFiles = CurrentProfile.TransformUpdateOptions[TransformUpdate.UpdateFiles];
            TransformUpdateAddFiles = CurrentProfile.TransformUpdateOptions[TransformUpdate.AddFiles];
            TransformUpdateAddRegistry = CurrentProfile.TransformUpdateOptions[TransformUpdate.AddRegistry];
            TransformUpdateUpdateRegistry = CurrentProfile.TransformUpdateOptions[TransformUpdate.UpdateRegistry];
            CodePage = CurrentProfile.CodePage.ToString(CultureInfo.InvariantCulture);
        }

        protected void MonitoringChecked()
        {
            Logger.Log(LogLevel.Debug, "MonitoringChecked invoked");
            // Monitoring is shut down and MSI logging disabled before copying, so the found list
            // is copied after the watcher and polling loop have been told to stop.
            FileSystemMonitor.Instance.StopMonitoring();
            RegistryHelper.DisableMsiLogging();
            StopFileStatusUpdate();
            if (FoundFiles.Any())
            {
                string oldLocationFoundFiles;
                CopyFoundFiles(out oldLocationFoundFiles);
            }
        }

        /// <summary>
        /// Cancelling ends the RunFileStatusUpdateLoop started with this source.
        /// </summary>
        protected void StopFileStatusUpdate()
        {
            // The null check makes repeated calls harmless. Cancel must come before Dispose,
            // because cancelling a disposed source throws; clearing the field lets the next
            // StartMonitoring create a fresh one.
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
                tokenSource = null;
            }
        }

        protected void Next(object args)
        {
            Context.GoNext();
        }

        protected void OpenLogFile(object args)
        {
        }

        protected void OpenSettings(object args)
        {
            // After the settings form, the profile list and values are reloaded so edits made
            // there show up here.
            Show(FormName.ProfileSettings);
            UpdateProfileList();
            LoadProfilesData();
        }

        /// <summary>
        /// Pairs each log with the MSI named inside it. When a matching MSI entry exists, the log
        /// is attached to it, the MSI is marked Installing, and the standalone log entry is removed
        /// and the list persisted.
        /// </summary>
        protected void ProcessLogFole(List<MonitoringFile> logFiles)
        {
            foreach (MonitoringFile logFile in logFiles)
            {
                // Refreshes the bindings of these computed flags without changing any data.
                logFile.OnPropertyChanged(nameof(MonitoringFile.IsCopied));
                logFile.OnPropertyChanged(nameof(MonitoringFile.IsCorrupted));
                var msiName = WaitingForUserActionModel.GetMsiFromLog(logFile.OriginalLogPath);

                var fileAdded = false;
                if (!string.IsNullOrEmpty(msiName))
                {
                    var foundMsiFile = WaitingForUserActionModel.GetFoundMsiFile(msiName, ref fileAdded);
                    if (foundMsiFile == null)
                    {
                        var directory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(msiName);
                        var name = ZlpPathHelper.GetFileNameFromFilePath(msiName);

                        // When no MSI entry is found but the name splits into a distinct folder
                        // and file name, a synthetic watcher event is fed to FileSystemMonitor. It
                        // is a Changed event if GetFoundMsiFile reported the file as added,
                        // otherwise Created.
                        if (!string.IsNullOrEmpty(directory) && 
                            !string.IsNullOrEmpty(name) && 
                            !string.Equals(directory, name))
                        {
                            FileSystemMonitor.Instance.AddMsiFile(new FileSystemEventArgs(fileAdded ? WatcherChangeTypes.Changed : WatcherChangeTypes.Created, directory, name));
                        }
                    }
                    else
                    {
                        foundMsiFile.FoundLogFile = logFile.FoundLogFile;
                        foundMsiFile.State = MonitoringFile.MsiState.Installing;
                        FoundFiles.Remove(logFile);
                        WaitingForUserActionModel.PersistFoundList();
                    }
                }
            }
        }

        /// <summary>
        /// Inverse of UpdateLocations: folder C:\Pkgs and name App give C:\Pkgs\App\App.mgp. An
        /// empty name drops the extension too, so the result is the folder alone.
        /// </summary>
        protected void RebuildDifLocationPath()
        {
            var ext = ".mgp";

            if (string.IsNullOrEmpty(difFileName))
            {
                ext = string.Empty;
            }

            // Assigning DiffFileLocation runs UpdateLocations; difFileName and difFileFolderPath
            // are written there as fields, so this rebuild is not triggered again.
            DiffFileLocation = ZlpPathHelper.Combine(DifFileFolderPath, DifFileName, DifFileName + ext);
            OnPropertyChanged(nameof(DiffFileLocation));
        }

        protected void RunExplorerAtComboBox(object args)
        {
            var folder = args as string;

            // An empty argument opens the SysTracer snapshot folder instead.
            if (string.IsNullOrEmpty(folder))
            {
                folder = SnapShotFolderSysTracer;
            }

            RunExplorerAt(folder);
        }

        /// <summary>
        /// Show OpenFileDialog and adds user custom mst to DetectedMsi, Adds to DetectedMsi
        /// </summary>
        /// <param name="args">null</param>
        protected void SelectBasicMsiFile(object args)
        {
            // Copies the current values into locals because properties cannot be passed by ref;
            // they are written back only when AddNewBasicMsiFile returns true.
            var mstPath = MstFilePath;
            var mstName = MstFileName;
            var selectedIndex = SelectedDetectedMsi;

            if (Context.AddNewBasicMsiFile(DetectedMsi, ref mstPath, ref mstName, ref selectedIndex))
            {
                // MST path and name are set before the index, so the custom-name check in
                // SelectedDetectedMsi sees the values AddNewBasicMsiFile returned.
                MstFilePath = mstPath;
                MstFileName = mstName;
                SelectedDetectedMsi = selectedIndex;
            }
        }

        /// <summary>
        /// Must assign Context. It is called from the base constructor before any derived
        /// constructor body runs.
        /// </summary>
        protected abstract void CreateContext();

        protected void SetupFinished(object args)
        {
            // The steps run in order and each failure stops with HasError set. First the snapshot
            // checks, then folder creation; only after both succeed is any monitoring state torn
            // down.
            Context.HasError = false;

            if (!Snap2Existing() || !CapturingHelper.CheckSnap1ForSnapshottingRestore())
            {
                Context.HasError = true;
                Logger.Log(LogLevel.Error, "Unable to finish capturing due to snapshots checking errors!");
                return;
            }

            if (!CreateFolderForPackageAfterFinish())
            {
                Context.HasError = true;
                Logger.Log(LogLevel.Error, $"Unable to finish capturing due to errors during {nameof(CreateFolderForPackageAfterFinish)}!");
                return;
            }

            // Cleared here because CopyFoundFiles, reached through MonitoringChecked, refills it
            // from the checked MSIs.
            VendorMSIsProperties.Clear();

            RemoveRunOnceKey();

            if (MonitoringMsi)
            {
                MonitoringChecked();
            }

            Context.StopICMCreator();
            // Flags mark the process as started, with the snapshot and compare phases pending.
            // SecondProgressBarText and UpdateProgressProperties read these flags.
            Context.IsProcessStarted = true;
            Context.IsSnapShotComplited = false;
            Context.IsCompareComplited = false;
            FillPackageTypeInWaitingForUserForm = true;
            UpdateProfileList();
            FillDetectedMsiList();

            // Takes snapshot number 2 into the snapshot folder asynchronously, with progress
            // reported through SnapshotWrapper.
            new SnapshotFacade(SnapshotWrapper).CreateSnapshot(SnapShotFolder, 2, isAsync: true);
        }

        /// <summary>
        /// Shows file/folder dialog corresponding to specified parameter
        /// </summary>
        /// <param name="args">defines which field should be filled with result</param>
        protected void SysTracerDialog(object args)
        {
            var senderName = args as string;

            if (senderName == null)
            {
                return;
            }

            // Any sender name other than DiffFile, First, Second or DiffFolder opens no dialog.
            switch (senderName)
            {
                case "DiffFile":
                    var dialogDif = new Microsoft.Win32.OpenFileDialog();
                    dialogDif.Filter = "Project files|*.mgp; *.xml|All files(*.*)|*.*";
                    // CheckFileExists is off, so a new file name can be typed. The dialog starts
                    // in the diff file's folder when that file exists, otherwise in PackageFolder.
                    dialogDif.InitialDirectory = ZlpIOHelper.FileExists(DiffFileLocation)
                            ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(DiffFileLocation)
                            : PackageFolder;
                    dialogDif.CheckPathExists = true;
                    dialogDif.CheckFileExists = false;
                    dialogDif.AddExtension = true;
                    bool? dialogDifResult = dialogDif.ShowDialog();
                    if (dialogDifResult == true)
                    {
                        DiffFileLocation = dialogDif.FileName;
                    }

                    break;
                case "First":
                case "Second":
                    var dialogSnap = new OpenFileDialog();
                    dialogSnap.Multiselect = false;
                    dialogSnap.Filter = "Snapshot files|*.mgsn";

                    // The dialog starts in the folder of the current snapshot choice, falling back
                    // to the SysTracer snapshot folder when no choice with a folder part is set.
                    if (args.ToString().Equals("First"))
                    {
                        var dir = string.Empty;
                        if (!string.IsNullOrEmpty(FirstSnapshotLocation))
                        {
                            dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(FirstSnapshotLocation);
                        }

                        dialogSnap.InitialDirectory = string.IsNullOrEmpty(dir) ? SnapShotFolderSysTracer : dir;
                        dialogSnap.Title = Messages.GetText("SnapshotSelectionDialog1");
                    }

                    if (args.ToString().Equals("Second"))
                    {
                        var dir = string.Empty;
                        if (!string.IsNullOrEmpty(SecondSnapshotLocation))
                        {
                            dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(SecondSnapshotLocation);
                        }

                        dialogSnap.InitialDirectory = string.IsNullOrEmpty(dir) ? SnapShotFolderSysTracer : dir;
                        dialogSnap.Title = Messages.GetText("SnapshotSelectionDialog2");
                    }

                    if (dialogSnap.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        if (args.ToString().Equals("First"))
                        {
                            var snapshot = new ZlpFileInfo(dialogSnap.FileName);
                            // The chosen file is appended to the list and selected by its index,
                            // which sets the first or second snapshot location through the
                            // selection setter.
                            SnapShotList.Add(snapshot);
                            SelectedFirstSnapshot = SnapShotList.IndexOf(snapshot);
                        }

                        if (args.ToString().Equals("Second"))
                        {
                            var snapshot = new ZlpFileInfo(dialogSnap.FileName);
                            SnapShotList.Add(snapshot);
                            SelectedSecondSnapshot = SnapShotList.IndexOf(snapshot);
                        }
                    }

                    break;
                case "DiffFolder":
                    CommonOpenFileDialog dialog = new CommonOpenFileDialog
                    {
                        IsFolderPicker = true,
                        InitialDirectory = difFileFolderForBinding,
                        Title = Messages.GetText("SnapshotSelectFolderDialog")
                    };

                    if (dialog.ShowDialog() == CommonFileDialogResult.Ok && !string.IsNullOrEmpty(dialog.FileName))
                    {
                        // Assigning the folder rebuilds the full diff location under the chosen
                        // folder, keeping the current name.
                        DifFileFolderPath = dialog.FileName;
                    }

                    break;
            }
        }

        /// <summary>
        /// Raises every property that is derived from the diff location, so the view re-evaluates
        /// them after UpdateLocations.
        /// </summary>
        protected void UpdateBindings()
        {
            OnPropertyChanged(nameof(CanCompare));
            OnPropertyChanged(nameof(DiffFileLocation));
            OnPropertyChanged(nameof(DifFileFolderPath));
            OnPropertyChanged(nameof(DifFileName));
            OnPropertyChanged(nameof(IsNotificationPresent));
            OnPropertyChanged(nameof(IsPackageNameTooLong));
            OnPropertyChanged(nameof(IsPackagePathTooLong));
            OnPropertyChanged(nameof(IsPackageFolderExist));
        }

        protected void UpdateLocations()
        {
            try
            {
                // A location that is an existing directory is kept whole as the binding folder
                // instead of being split into name and folders.
                bool isDiffDirPath = ZlpIOHelper.DirectoryExists(diffFileLocation);

                var fileName = ZlpPathHelper.GetFileNameFromFilePath(diffFileLocation);
                var folderPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(diffFileLocation);

                if (!fileName.Equals(folderPath) && !isDiffDirPath)
                {
                    // For C:\Pkgs\App\App.mgp this gives the name App, the folder path C:\Pkgs and
                    // the binding folder C:\Pkgs\App. The fields are written directly, so
                    // RebuildDifLocationPath is not triggered.
                    difFileName = ZlpPathHelper.GetFileNameWithoutExtension(fileName);
                    difFileFolderPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(folderPath);
                    DifFileFolderForBinding = folderPath;
                }
                else
                {
                    DifFileFolderForBinding = diffFileLocation;
                }

                IsDiffFileExists = false;

                var extension = ZlpPathHelper.GetExtension(diffFileLocation);
                // Equals here is case-sensitive, so only the lowercase extensions .xml and .mgp
                // pass; a path ending in .MGP is treated as invalid.
                diffFileLocationIsValid = extension != null && (extension.Equals(".xml") || extension.Equals(".mgp"));
                DiffFileIsXml = diffFileLocationIsValid;

                if (diffFileLocationIsValid)
                {
                    // IsDiffFileExists reports that the package folder (the file's directory)
                    // already exists, not the file itself.
                    IsDiffFileExists = ZlpIOHelper.DirectoryExists(folderPath);
                }

                WorningDiffFileVisibility = false;

                // Splits the path at the last backslash. For C:\Pkgs\App\App.mgp the root is
                // "\Pkgs\App\" (starting after the two-character drive prefix, so its colon is not
                // flagged) and the name is App.mgp.
                int index = diffFileLocation.LastIndexOf("\\", StringComparison.Ordinal);
                string root = string.Empty;

                if (index != -1)
                {
                    root = diffFileLocation.Substring(2, index - 1);
                }

                string name = diffFileLocation.Substring(index + 1);

                // The folder part is rejected for invalid path characters or any of * / : ?, and
                // the name part for invalid file-name characters. Either one shows the warning and
                // makes the location invalid.
                if ((!string.IsNullOrEmpty(root) && root.Any(ch => Path.GetInvalidPathChars().Contains(ch) ||
                                                                   ch == '*' || ch == '/' || ch == ':' || ch == '?'))
                    || (!string.IsNullOrEmpty(name) && name.Any(ch => Path.GetInvalidFileNameChars().Contains(ch))))
                {
                    WorningDiffFileVisibility = true;
                    diffFileLocationIsValid = false;
                }
            }
            catch (Exception exception)
            {
                // Any exception while splitting or checking leaves the location invalid with the
                // warning shown.
                diffFileLocationIsValid = false;
                WorningDiffFileVisibility = true;
                IsDiffFileExists = false;
                Logger.Log(LogLevel.Error, exception, exception.Message);
            }

            // Runs after the catch as well, so the view always re-reads the derived flags.
            UpdateBindings();
        }

        protected void UpdateMsiFilesProperty(List<MonitoringFile> msiFiles)
        {
            foreach (var msiFile in msiFiles)
            {
                // Refreshes the bindings of the computed flags on every status pass.
                msiFile.OnPropertyChanged(nameof(MonitoringFile.IsCopied));
                msiFile.OnPropertyChanged(nameof(MonitoringFile.IsCorrupted));
                bool fileAdded = false;
                
                // Replays a Changed event only when the model finds no entry for the original MSI
                // path, reports the file as added, and the MSI's copy is done.
                if (WaitingForUserActionModel.GetFoundMsiFile(msiFile.OriginalMsiPath, ref fileAdded) == null && fileAdded && msiFile.FoundMsiFile.IsCopied)
                {
                    FileSystemMonitor.Instance.AddMsiFile(
                        new FileSystemEventArgs(WatcherChangeTypes.Changed,
                            ZlpPathHelper.GetDirectoryPathNameFromFilePath(msiFile.OriginalMsiPath),
                            ZlpPathHelper.GetFileNameFromFilePath(msiFile.OriginalMsiPath)));
                }
            }
        }

        /// <summary>
        /// Reloads the list from ProfilesFolder. If the folder is empty, FindProfiles seeds it from
        /// the application's own Profiles folder and, when it returns true, has already chosen the
        /// selection.
        /// </summary>
        protected void UpdateProfileList()
        {
            Profiles.Clear();
            foreach (ZlpFileInfo file in new ZlpDirectoryInfo(GeneralConfiguration.ProfilesFolder).GetFiles("*.profile"))
            {
                Profiles.Add(new Profile(file.FullName));
            }

            if (!Profiles.Any() && FindProfiles())
            {
                return;
            }

            // Selects the profile named by DefaultProfileName, or index 0 if there is none; with
            // no profiles at all the result is -1. If the index equals the current one, the setter
            // returns early and the profile is not reloaded.
            SelectedProfile = Profiles.IndexOf(Profiles.FirstOrDefault(el => el.Name == DefaultProfileName));

            if (SelectedProfile == -1 && Profiles.Any())
            {
                SelectedProfile = 0;
            }
        }

        /// <summary>
        /// Polls every 200 ms until the comparison completes or AbortSnapshoting is set, raising
        /// notifications only when a watched value changes. The out values hold the last seen
        /// counts.
        /// </summary>
        protected void UpdateProgressProperties(out int current, out int max, out int scanningItems)
        {
            current = 0;
            max = 0;
            scanningItems = 0;
            while (!(Context.IsCompareComplited || AbortSnapshoting))
            {
                if (scanningItems != ProgressState.ScanningItems.Count())
                {
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SecondProgressBarText)));
                    scanningItems = ProgressState.ScanningItems.Count();
                }

                if (current != ProgressCurrent)
                {
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SecondProgressBarText)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(ProgressCurrent)));
                    current = ProgressCurrent;
                }

                if (max != ProgressMaximum)
                {
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(ProgressMaximum)));
                    max = ProgressMaximum;
                }

                Thread.Sleep(200);
                TimeSpan time = DateTime.Now.Subtract(ProccesStartTime);
                // Elapsed time since ProccesStartTime, with hours shown only when non-zero: 5
                // minutes 7 seconds gives "05:07", and 1 hour 2 minutes 3 seconds gives
                // "01:02:03".
                SecondProcessTime = (time.Hours == 0 ? string.Empty : time.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":") + time.Minutes.ToString("D2", CultureInfo.InvariantCulture) + ":" +
                                    time.Seconds.ToString("D2", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Starts the installation automatically on window load when configured
        /// </summary>
        public void WindowLoaded(object sender, RoutedEventArgs args)
        {
            // Does nothing when IsRebooted is set or AutoInstall is off; otherwise it calls
            // RunInstallation with a null argument.
            if (!IsRebooted && AutoInstall)
            {
                RunInstallation(null);
            }
        }

        protected abstract void DragInstallationFile(object args);
        /// <summary>
        /// Implementations must accept a null argument, because WindowLoaded calls RunInstallation
        /// with null.
        /// </summary>
        protected abstract void RunInstallation(object args);

        /// <summary>
        /// Overridable folder step of SetupFinished; returning false stops the finish with HasError
        /// set.
        /// </summary>
        protected virtual bool CreateFolderForPackageAfterFinish()
        {
            return CreateProjectFolderHelper.CreateFolderForPackage(PackageName);
        }

        private void RunFileStatusUpdateLoop(CancellationToken token)
        {
            // The loop watches the token it was started with, so it exits once StopFileStatusUpdate
            // has cancelled that source, whatever source a later start sets.
            while (!token.IsCancellationRequested)
            {
                // Each pass runs a full UpdateStatus and then sleeps one second, so a cancellation
                // takes effect only after the current pass and its sleep end.
                UpdateStatus(null);
                Thread.Sleep(1000);
            }
        }
    }
}
