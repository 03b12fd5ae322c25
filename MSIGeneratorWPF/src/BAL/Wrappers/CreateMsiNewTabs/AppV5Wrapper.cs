/*
 * Presents the App-V generator settings of the shared GeneralConfiguration.DiffFileModel to WPF
 * bindings. Almost every property reads and writes that model directly and then raises its change
 * notice, so the wrapper holds little state of its own: the OsRestriction choice, the version
 * display list and the open target OS dialog. The version combo box works by position, with
 * appvVersionsEnumItems and AppvVersionsList built in the same order. Target OS selection runs
 * through SelectOS, which opens a modal window bound to this instance; its OK and Cancel commands
 * close it, and if no OS set was chosen, OsRestriction goes back to Any. Product name, publisher
 * and version are re-read when a ProductInfoEvent arrives through the MVVM Light messenger.
 */
#region Usings

using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.AppV;
using BusinessLayer.Enums.AppV;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.WindowsAPICodePack.Dialogs;
using MSIGeneratorWPF.Collections;
using MSIGeneratorWPF.Helpers;
using MSIGeneratorWPF.BAL.Wrappers.Package;
using MSIGeneratorWPF.UI.MainTabs.Package;
using MSIGeneratorWPF.Utils;
using VALVINEX.Common.Logging;
using VALVINEX.Common.UI.Core;

#endregion Usings

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    public class AppV5Wrapper : ViewModelBase
    {
        /// <summary>
        /// Order matters: the item at position i here is the text at position i of
        /// AppvVersionsList, and SelectedAppvVersionIndex converts between the two by index, so
        /// both lists must stay built from this one.
        /// </summary>
        List<AppVPackageVersion> appvVersionsEnumItems = new List<AppVPackageVersion>()
            { AppVPackageVersion.Appv5_1,AppVPackageVersion.Appv4_2,AppVPackageVersion.Appv4_6,AppVPackageVersion.Appv5,AppVPackageVersion.Appv5_0_1407,AppVPackageVersion.Appv5_0_1511};

        /// <summary>
        /// Static, so one list is shared by all instances and each constructor call replaces it.
        /// </summary>
        private static DispatchedObservableCollection<string> appvVersionsList;

        public AppV5Wrapper(CreatePackageContext packageContext)
        {
            // Each entry is the enum value's description text, added in appvVersionsEnumItems
            // order.
            appvVersionsList = new DispatchedObservableCollection<string>();
            foreach (var version in appvVersionsEnumItems)
            {
                appvVersionsList.Add(version.GetEnumDescription());
            }

            this.packageContext = packageContext;
            // The handler only raises change notices for the product fields, which are read from
            // the shared model, so bindings pick up the model's current values.
            Messenger.Default.Register<ProductInfoEvent>(this, 
                ProductInfoChanged);
            
            // Derives the radio choice from the stored OS set: Any stays Any, and any other value
            // starts as Selected. Because osRestriction defaults to Any, only the Selected case
            // actually raises a change here.
            OsRestriction = OSVersions == OperatingSystemVersionEnum.Any ? OsRestrictionEnum.Any : OsRestrictionEnum.Selected;
        }
        
        public int SelectedAppvVersionIndex
        {
            // Returns -1 when the model's format version is not one of the six listed values,
            // which leaves the combo box with no selection.
            get { return appvVersionsEnumItems.IndexOf(GeneralConfiguration.DiffFileModel.AppVGenerator.AppVFormatVersion); }
            // value indexes appvVersionsEnumItems directly, so 0 stores Appv5_1 and 3 stores
            // Appv5; an index outside 0 to 5 throws ArgumentOutOfRangeException.
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.AppVFormatVersion = appvVersionsEnumItems[value]; OnPropertyChanged(() => SelectedAppvVersionIndex); }
        }

        public DispatchedObservableCollection<string> AppvVersionsList
        {
            get { return appvVersionsList; }
            set { appvVersionsList = value; }
        }

        private readonly CreatePackageContext packageContext;

        public PrimaryVirtualAppDirectoryWrapper PrimaryVirtualAppDirectoryViewModel => packageContext.PrimaryVirtualAppDirectoryViewModel;

        public bool AllowAllNamed
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.AllowAllNamed; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.AllowAllNamed = value; OnPropertyChanged(() => AllowAllNamed); }
        }

        public bool AllowAllCOM
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.AllowAllCOM; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.AllowAllCOM = value; OnPropertyChanged(() => AllowAllCOM); }
        }

        public bool AllowVA
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.AllowVA; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.AllowVA = value; OnPropertyChanged(() => AllowVA); }
        }

        public bool AllowBrowser
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.AllowBrowser; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.AllowBrowser = value; OnPropertyChanged(() => AllowBrowser); }
        }

        public bool FullStreaming
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.FullStreaming; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.FullStreaming = value; OnPropertyChanged(() => FullStreaming); }
        }

        public enum OsRestrictionEnum
        {
            Any,
            Selected
        }

        private OsRestrictionEnum osRestriction;

        public OsRestrictionEnum OsRestriction
        {
            get
            {
                return osRestriction;
            }
            set
            {
                // The change check keeps the Any branch below from rewriting OSVersions when a
                // binding pushes the same value again.
                if (osRestriction != value)
                {
                    osRestriction = value;
                    OnPropertyChanged(() => OsRestriction);

                    // Switching back to Any clears the OS set, so AppVTargetOsId then reads null.
                    // Choosing Selected leaves OSVersions as it is until the dialog sets it.
                    if (osRestriction == OsRestrictionEnum.Any)
                    {
                        OSVersions = OperatingSystemVersionEnum.Any;
                    }
                }
            }
        }

        public OperatingSystemVersionEnum OSVersions
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.OperatingSystemVersions; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.OperatingSystemVersions = value; OnPropertyChanged(() => OSVersions); }
        }

        // The target OS dialog's two choices, as the package's target OS set (TargetOperatingSystems of the App-V build).
        private const OperatingSystemVersionEnum Win8OrBelowOSVersions = OperatingSystemVersionEnum.Windows7_32bit | OperatingSystemVersionEnum.Windows7_64bit | OperatingSystemVersionEnum.WindowsServer2008R2_64bit
            | OperatingSystemVersionEnum.Windows8_32bit | OperatingSystemVersionEnum.Windows8_64bit | OperatingSystemVersionEnum.WindowsServer2012_64bit;
        private const OperatingSystemVersionEnum Win81OrLaterOSVersions = OperatingSystemVersionEnum.Windows8_1_32bit | OperatingSystemVersionEnum.Windows8_1_64bit | OperatingSystemVersionEnum.WindowsServer2012R2_64bit
            | OperatingSystemVersionEnum.Windows10_32bit | OperatingSystemVersionEnum.Windows10_64bit;

        /// <summary>
        /// Null (no radio button checked) while the set is Any.
        /// </summary>
        public AppVTargetOs? AppVTargetOsId
        {
            // Any bit from the 8.1-or-later set wins, so a mixed set such as Windows7_64bit |
            // Windows10_64bit reads Win81OrLater. A set that is not Any and lacks those bits, such
            // as Windows7_32bit alone, reads Win8OrBelow.
            get { return (OSVersions & Win81OrLaterOSVersions) != 0 ? AppVTargetOs.Win81OrLater : OSVersions != OperatingSystemVersionEnum.Any ? AppVTargetOs.Win8OrBelow : (AppVTargetOs?)null; }
            // Replaces the whole OS set with one of the two constants, and null maps back to Any.
            // OSVersions' setter raises its own notice, and OsRestriction is not touched here.
            set { OSVersions = value == AppVTargetOs.Win81OrLater ? Win81OrLaterOSVersions : value == AppVTargetOs.Win8OrBelow ? Win8OrBelowOSVersions : OperatingSystemVersionEnum.Any; OnPropertyChanged(() => AppVTargetOsId); }
        }

        public string PackageFolder
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.Appv5PackageFolder; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.Appv5PackageFolder = value; OnPropertyChanged(() => PackageFolder); }
        }

        public string PackageName
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.Appv5PackageName; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.Appv5PackageName = value; OnPropertyChanged(() => PackageName); }
        }

        public string PackageDescription
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.PackageDescription; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.PackageDescription = value; OnPropertyChanged(() => PackageDescription); }
        }

        public string ProductName
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.ProductName; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.ProductName = value; OnPropertyChanged(() => ProductName); }
        }

        public string ProductVersion
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.ProductVersion; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.ProductVersion = value; OnPropertyChanged(() => ProductVersion); }
        }

        public string ProductPublisher
        {
            get { return GeneralConfiguration.DiffFileModel.AppVGenerator.ProductPublisher; }
            set { GeneralConfiguration.DiffFileModel.AppVGenerator.ProductPublisher = value; OnPropertyChanged(() => ProductPublisher); }
        }

        public PackageTypes TypeOfApplication
        { 
            get => GeneralConfiguration.DiffFileModel.AppVGenerator.TypeOfApplication;
            // Unlike the other model-backed properties, this setter raises no change notice.
            set => GeneralConfiguration.DiffFileModel.AppVGenerator.TypeOfApplication = value;
        }

        /// <summary>
        /// Each command is built on first access and cached in its field, so bindings always get
        /// the same instance.
        /// </summary>
        public ICommand SelectFolderCommand => selectFolderCommand ?? (selectFolderCommand = new BaseCommand(SelectFolder));

        public ICommand ExportCommand => exportCommand ?? (exportCommand = new BaseCommand(ExportManifestFile));

        public ICommand ImportCommand => importCommand ?? (importCommand = new BaseCommand(ImportManifestFile));

        public ICommand RunExplorerAtCommand => runExplorerAtCommand ?? (runExplorerAtCommand = new BaseCommand(RunExplorerAt));

        public ICommand SelectOSCommand => selectOSCommand ?? (selectOSCommand = new BaseCommand(SelectOS));

        public ICommand StreamingCommand => streamingCommand ?? (streamingCommand = new BaseCommand(PrepareForStreaming));

        public ICommand OsSelectorButtonOkCommand => osSelectorButtonOkCommand ?? (osSelectorButtonOkCommand = new BaseCommand(OsSelectorButtonOk));

        public ICommand OsSelectorButtonCancelCommand => osSelectorButtonCancelCommand ?? (osSelectorButtonCancelCommand = new BaseCommand(OsSelectorButtonCancel));

        // A chosen target OS restricts the package (OsRestriction Selected); OK closes the dialog as OsSelectorButtonOk does.
        public ICommand AppVTargetOsCommand => appVTargetOsCommand ?? (appVTargetOsCommand = new BaseCommand(obj => OsRestriction = OsRestrictionEnum.Selected));

        /// <summary>
        /// The dialog's confirm command is the same instance as OsSelectorButtonOkCommand,
        /// including its check that an OS is selected.
        /// </summary>
        public ICommand AppVTargetOsDialogCommand => OsSelectorButtonOkCommand;

        public ICommand OpenTraceLogCommand => openTraceLogCommand ?? (openTraceLogCommand = new BaseCommand(OpenTraceLog));

        private ICommand exportCommand;
        private ICommand importCommand;
        private ICommand runExplorerAtCommand, selectFolderCommand, selectOSCommand,
                        streamingCommand, osSelectorButtonOkCommand, osSelectorButtonCancelCommand, openTraceLogCommand, appVTargetOsCommand;
        /// <summary>
        /// Set by SelectOS and used by the OK and Cancel handlers, so those handlers depend on
        /// SelectOS having opened the dialog first.
        /// </summary>
        private Window osSelectionDialog;

        private void OsSelectorButtonOk(object args)
        {
            // OK is refused while no target OS is chosen: a message is shown and the dialog stays
            // open.
            if (OSVersions == OperatingSystemVersionEnum.Any)
            {
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), Messages.GetText("Appv5_msgMustSelectOs"));
                return;
            }

            osSelectionDialog.Close();
        }

        private void OsSelectorButtonCancel(object args)
        {
            // Cancel closes without restoring anything; SelectOS then resets OsRestriction if the
            // set is still Any.
            osSelectionDialog.Close();
        }

        private void ProductInfoChanged(ProductInfoEvent productInfoEvent)
        {
            OnPropertyChanged(() => ProductName);
            OnPropertyChanged(() => ProductPublisher);
            OnPropertyChanged(() => ProductVersion);
        }

        private void ExportManifestFile(object args)
        {

        }

        private void ImportManifestFile(object args)
        {

        }

        private void PrepareForStreaming(object args)
        {

        }

        private void SelectOS(object args)
        {
            // A new window is created on each call. Setting DataContext to this lets its bindings
            // reach this instance's target OS properties and its OK and Cancel commands.
            osSelectionDialog = new AppVTargetOsSelectionWindow();
            osSelectionDialog.DataContext = this;
            // ShowDialog blocks until OK or Cancel closes the window, so the check below sees the
            // final choice.
            osSelectionDialog.ShowDialog();
             
            // If nothing was chosen, for example after Cancel, there is no restriction, so the
            // radio choice returns to Any.
            if (OSVersions == OperatingSystemVersionEnum.Any)
            {
                OsRestriction = OsRestrictionEnum.Any;
            }
        }

        private void RunExplorerAt(object path)
        {
            // A non-string argument becomes null through the as cast.
            ProcessHelper.RunExplorerAt(path as string);
        }

        private void SelectFolder(object args)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog { IsFolderPicker = true };
            {
                dialog.InitialDirectory = "";
            };

            // On cancel PackageFolder keeps its value; on OK it takes the chosen folder path.
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                PackageFolder = dialog.FileName;
            }
        }

        private void OpenTraceLog(object args)
        {
            string logFilePath = Logger.GetLogFileName();

            // The log path itself is the process file name, so how the file opens depends on how
            // the system handles that file. EnableRaisingEvents is false, so no Exited event is
            // raised.
            Process log = new Process()
            {
                EnableRaisingEvents = false,
                StartInfo = { FileName = logFilePath }
            };
            log.Start();
        }
    }
}
