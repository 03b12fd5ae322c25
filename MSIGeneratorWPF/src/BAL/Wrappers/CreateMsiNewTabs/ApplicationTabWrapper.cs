/*
 * Backs the package-creation tab, where the user picks an output type (MSI, MST, App-V 5, ThinApp,
 * AppX/UWP), product and upgrade codes, a profile with its code page and transform-update options,
 * and ThinApp parameters, and where the build log is shown. Most state is not held here:
 * properties read and write the shared CreatePackageContext fetched from PackageContextManager,
 * plus the static GeneralConfiguration and ProfileConfiguration. ReloadTemplateSummaryInfo is the
 * hub. Every package-type setter, a change of detected MSI and a profile change call it to choose
 * the summary information, either from the diff model or by opening an MSI through Facade.
 * Selecting a profile saves the per-user config and then loads that profile's options, and later
 * option edits are written back to the selected profile file.
 */
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.ThinApp;
using BusinessLayer.ThinAppDiffParser;
using BusinessLayer.Utils;
using static BusinessLayer.Utils.FileSystemMonitor;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.WindowsAPICodePack.Dialogs;
using MSIGeneratorWPF.BAL.Wrappers.Helpers;
using MSIGeneratorWPF.Collections;
using MSIGeneratorWPF.Events;
using MSIGeneratorWPF.Utils;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.MsiDllWrapper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using MSILayer;
using ZetaLongPaths;
using VALVINEX.Common.UI.Core;
using GalaSoft.MvvmLight.Threading;
using Messages = BusinessLayer.Common.Messaging.Messages;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
	using SummaryInfo = MSILayer.SummaryInfo;
	public class ApplicationTabWrapper : PackageTypeWrapper
	{
		#region Fields

		/// <summary>
		/// Fallback product and upgrade codes for MST mode. The getters overwrite these with the
		/// current vendor MSI's codes whenever that MSI has non-blank ones.
		/// </summary>
		private string mstProductCode;
		private string mstUpgradeCode;

		#endregion

		/// <summary>
		/// Values given to the blank product the constructor creates when the diff model has no
		/// selected product.
		/// </summary>
		private const string DefaultPublisher = "App publisher";
		private const string DefaultVersion = "1.0.0.0";
		private const string Language = "1033";

		/// <summary>
		/// Starts as true, so the constructor's first IsMsiChecked = true is not a change and skips
		/// the setter's change block. Only the summary reload and the button-text notification run.
		/// </summary>
		private bool isMsiChecked = true;
		private string codePage;
		/// <summary>
		/// One field backs two inverse views: IsUserProfile reads it directly and IsCustomFolder
		/// reads its negation.
		/// </summary>
		private bool isUserProfile;
		private EntryPointModel selectedEntryPoint;
		private MonitoringFile currentVendorMsiInfo;
		private bool isAppv5Checked;
		private bool isUwpChecked;
		private bool isAppXChecked;
		private bool isCheckedGenerateGUID;
		private bool isEnabledButtonProductCode;
		private bool isEnabledButtonUpgradeCode;
		private bool isEnabledCheckBoxGenerateGUID;
		private bool isEnabledProductCode;
		private bool isEnabledUpgradeCode;
		private bool isMstChecked;
		private bool isPackageCreationTabSelected;
		private bool isThinAppChecked;
		/// <summary>
		/// Stays null until the generate-GUID checkbox is checked or unchecked in MSI mode. Once
		/// set, re-selecting MSI restores the checkbox to this remembered state.
		/// </summary>
		private bool? lastStateCheckBoxGenerateGUID;
		private bool onlyUpdateProperty;
		private bool prepareAndBuildThinApp;
		/// <summary>
		/// -1 means no detected MSI is selected. ReloadTemplateSummaryInfo turns -1 into 0 as soon
		/// as the detected list has entries.
		/// </summary>
		private int selectedDetectedMsi = -1;
		/// <summary>
		/// -1 means the current code page is not a key of CodePageList.
		/// </summary>
		private int selectedIndexCodePage = -1;
		private int selectedPackageType;
		/// <summary>
		/// One-based position: value N refers to Context.DiffModel.Products[N-1], because slot 0 of
		/// ProductInfoShortList is the empty entry.
		/// </summary>
		private int selectedProductInfoIndex;
		/// <summary>
		/// -1 means no profile is selected. SaveOneProperty and the CodePage setter index Profiles
		/// with this value, so they need a real selection.
		/// </summary>
		private int selectedProfile = -1;
		private SummaryInfo templateSummaryInfo;
		private bool transformUpdateAddFiles;
		private bool transformUpdateAddRegistry;
		private bool transformUpdateFeatures;
		private bool transformUpdateProperties;
		private bool transformUpdateUpdateFiles;
		private bool transformUpdateUpdateRegistry;
		private readonly AppV5Wrapper appV5ViewModel;
		private readonly UwpWrapper uwpViewModel;
		private ObservableCollection<BasicLogEvent> msiCreationLog;
		private ICommand selectThinAppFolderCommand;
		private ICommand selectSandBoxFolderCommand;
		private ICommand selectMsiFilePathCommand;
		private ICommand selectBasicMsiFileCommand;
		private ICommand generateUpgradeCodeCommand;
		private ICommand runExplorerAtCommand;
		private ICommand generateProductCodeCommand;
		private ICommand checkedUpdateSelectedEntryPointsCommand;
		private ICommand checkedGenerateGUIDCommand;
		private ICommand unChekedGenerateGUIDCommand;
		private ICommand openSettingsCommand;
		private ICommand openTraceLogCommand;
        #region Constructors

        public ApplicationTabWrapper()
		{
			msiCreationLog = new ObservableCollection<BasicLogEvent>();
			// Both handlers are registered on the default messenger, so build-log events and
			// product-info changes sent from anywhere reach this instance.
			Messenger.Default.Register<CreateMsiLogEvent>(this, UpdateMsiCreationLog);
			Messenger.Default.Register<ProductInfoEvent>(this, ProductInfoChanged);

			Profiles = new DispatchedObservableCollection<Profile>();
			var blankProduct = new ProductInfo
				{ Name = "App name", Publisher = ApplicationTabWrapper.DefaultPublisher, DisplayVersion = ApplicationTabWrapper.DefaultVersion, Language = ApplicationTabWrapper.Language };
			// The selected product wins. Otherwise blankProduct is used, and it is added to the
			// model only when the model has no products at all.
			CurrentProductInfo = Context.DiffModel.Products.FirstOrDefault(el => el.Selected) ?? blankProduct;
			if (!Context.DiffModel.Products.Any())
			{
				Context.DiffModel.Products.Add(blankProduct);
			}

			// Converts the list position to the one-based index. Example with products [A, B]
			// where B is selected: IndexOf gives 1, so the index becomes 2 and the setter
			// reselects Products[1]. If blankProduct is not in a non-empty list, IndexOf is -1,
			// the index becomes 1, and the setter replaces CurrentProductInfo with Products[0].
			SelectedProductInfoIndex = Context.DiffModel.Products.IndexOf(CurrentProductInfo) == -1 ? 1 : Context.DiffModel.Products.IndexOf(CurrentProductInfo) + 1;

			IsPackageCreationTabSelected = true;
			// The leading (null, true) entry fills slot 0, so each product's position here equals
			// its one-based SelectedProductInfoIndex.
			ProductInfoShortList = new List<ProductInfoShort> { new ProductInfoShort(null, true) };
			foreach (ProductInfo product in Context.DiffModel.Products)
			{
				ProductInfoShortList.Add(new ProductInfoShort(product, false));
			}

			// Loading profiles here also selects one. That sets
			// ProfileConfiguration.CurrentProfile, which the summary reload and LoadProfilesData
			// below depend on.
			UpdateProfileList();

			// Output paths start next to the diff file with the extension swapped, so app.diff
			// becomes app.msi and app.mst.
			MsiFilePath = ZlpPathHelper.ChangeExtension(GeneralConfiguration.DiffFileLocation, "msi");
			MstFilePath = System.IO.Path.ChangeExtension(GeneralConfiguration.DiffFileLocation, "mst");

			// The flag is a one-shot. When it is set, the detected list is kept as it is and the
			// flag is cleared. Otherwise the list is rebuilt from the waiting-for-user-action
			// form's found files.
			if (!GeneralConfiguration.FillPackageTypeInWaitingForUserForm)
			{
				MsiFilePath = ZlpPathHelper.ChangeExtension(GeneralConfiguration.DiffFileLocation, "msi");
				DetectedMsi.Clear();
				FillFoundedListOfMsi();
				this.OnPropertyChanged("InventoryName");
			}
			else
			{
				GeneralConfiguration.FillPackageTypeInWaitingForUserForm = false;
				if (DetectedMsi.Any())
				{
					SelectedDetectedMsi = 0;
					try
					{
						// The catch leaves no vendor MSI chosen if reading the first entry fails.
						CurrentVendorMsiInfo = DetectedMsi[0];
					}
					catch
					{
						CurrentVendorMsiInfo = null;
					}
				}

				this.OnPropertyChanged("InventoryName");
			}

			// Runs once with the package type still as configured, before the switch below sets
			// the matching checkbox. Each checkbox setter runs the reload again.
			ReloadTemplateSummaryInfo();

			// Each setter writes the same package type back to GeneralConfiguration, raises a
			// window-title change and reloads summary info. For MSI, MethodForGUIDMsiChecked
			// enables the code buttons and then runs CheckedGenerateGUID, which disables the code
			// fields and buttons again. The net result is locked codes with the checkbox enabled.
			switch (GeneralConfiguration.PackageType)
			{
				case PackageType.Msi:
					IsMsiChecked = true;
					IsCheckedGenerateGUID = true;
					MethodForGUIDMsiChecked();
					break;
				case PackageType.Mst:
					IsMstChecked = true;
					break;
				case PackageType.AppV5:
					IsAppv5Checked = true;
					break;
				case PackageType.ThinApp:
					IsThinAppChecked = true;
					break;
				case PackageType.AppX:
					IsAppXChecked = true;
					break;
				default:
					IsMsiChecked = true;
					break;
			}

			// The setup above can assign summary info and other model values. Clearing the change
			// flags afterwards makes the freshly opened tab start unmodified.
			if (Context.DiffModel.Summary != null)
			{
				Context.DiffModel.Summary.IsChanged = false;
			}

			DiffFile.IsChanged = false;
			// A stored sandbox path means a custom folder was chosen. An empty one means the user
			// profile is used. Both lines write the same field.
			IsUserProfile = string.IsNullOrEmpty(this.SandboxPath);
			IsCustomFolder = !string.IsNullOrEmpty(this.SandboxPath);
			PrepareAndBuildThinApp = true;
			InventoryName = GetInventoryName();
			// The ThinApp project folder is reset to the default each time the tab is built. A
			// folder picked with SelectThinAppFolder lasts only until then.
			GeneralConfiguration.ThinAppProjectFolderPath = GeneralConfiguration.DefaultThinAppProjectFolderPath;
			if (EntryPointList != null)
			{
				// Puts entry points marked as selected first. LINQ ordering is stable, so the
				// order within each group is kept.
				Context.DiffModel.ThinAppParams.EntryPointList = Context.DiffModel.ThinAppParams.EntryPointList.OrderByDescending(x => x.IsSelectedEntryPoint).ToList();
			}

			this.OnPropertyChanged("ThinAppPackageFolder");
			this.OnPropertyChanged("InventoryName");

			if (string.IsNullOrWhiteSpace(Context.DiffModel.ThinAppParams.MsiFileName))
			{
				// Example: an inventory name of "App name" gives "App name.msi" when no ThinApp
				// MSI name is stored yet.
				MsiFileNameThinApp = InventoryName + ".msi";
			}

			if (string.IsNullOrWhiteSpace(Context.DiffModel.ThinAppParams.MsiUpgradeCode))
			{
				// Generated only when missing, so a saved upgrade code survives reopening. The "B"
				// format plus ToUpper gives the same braced uppercase form as NewGuid.
				Context.DiffModel.ThinAppParams.MsiUpgradeCode = Guid.NewGuid().ToString("B").ToUpper();
			}

			// These must exist before RefreshPackageFolder, which writes into appV5ViewModel.
			appV5ViewModel = new AppV5Wrapper(Context);
			uwpViewModel = new UwpWrapper(Context);
			RefreshInstallDirList();

			RefreshPackageFolder();
		}

		public void RefreshPackageFolder()
		{
			// The App-V package folder is an "App-V" subfolder of the folder that holds the diff
			// file.
			this.appV5ViewModel.PackageFolder = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), "App-V");

		}

		public void RefreshInstallDirList()
		{
			Context.PrimaryVirtualAppDirectoryViewModel.RefreshDirectoryList();
			Context.AppxRootFolderViewModel.RefreshDirectoryList();
			Context.InstallDirectoryViewModel.RefreshInstallDirList();
		}

		#endregion

		#region Properties

		public string NewGuid
		{
			get
			{
				// Every read yields a new GUID, so two reads never return the same code.
				return "{" + Guid.NewGuid().ToString().ToUpper() + "}";
			}
		}

		public ObservableCollection<BasicLogEvent> MsiCreationLog
		{
			get { return msiCreationLog; }
		}

		private void ProductInfoChanged(ProductInfoEvent productInfoEvent)
		{
			this.OnPropertyChanged("CurrentProductInfo");
		}

		private void UpdateMsiCreationLog(CreateMsiLogEvent logEvent)
		{
			// logEvent may be null here, so the null-conditional operators keep the logging from
			// throwing.
			Logger.Log(LogLevel.Debug, string.Format("[Build log]: {0} {1}", logEvent?.Type, logEvent?.Step));
			// The event's description is replaced by the CreateMSI form's current progress time,
			// when that form exists.
			var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
			if (logEvent != null)
			{
				if (createMsiWrapper != null)
				{
					logEvent.Description = createMsiWrapper.ProgressTime;
				}
			}

			// Events can be sent from non-UI threads, so the insert is marshalled to the
			// dispatcher. Inserting at 0 keeps the newest entry at the top of the log.
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				msiCreationLog.Insert(0, logEvent);
				this.OnPropertyChanged("MsiCreationLog");
			});
		}

		public AppV5Wrapper AppV5ViewModel
		{
			get { return appV5ViewModel; }
		}

		public UwpWrapper UwpViewModel
		{
			get { return uwpViewModel; }
		}

		public InstallDirectoryWrapper InstallDirectoryViewModel
		{
			get
			{
				return Context.InstallDirectoryViewModel;
			}
		}

		public ICommand CheckedGenerateGUIDCommand
		{
			get
			{
				// Each command is created on first read and cached in its field, so bindings
				// always get the same instance.
				return checkedGenerateGUIDCommand ?? (checkedGenerateGUIDCommand = new BaseCommand(this.CheckedGenerateGUID));
			}
		}

		public ICommand CheckedUpdateSelectedEntryPointsCommand
		{
			get
			{
				return checkedUpdateSelectedEntryPointsCommand
					?? (checkedUpdateSelectedEntryPointsCommand = new BaseCommand(x => UpdateSelectedEntryPoints()));
			}
		}

		public string CodePage
		{
			get
			{
				return codePage;
			}

			set
			{
				try
				{
					if (value != codePage)
					{
						// codePage is assigned before SelectedIndexCodePage. When the index setter
						// writes CodePage back with the key's text, the value usually matches and
						// that nested call does nothing.
						codePage = value;
						// Example with keys enumerating as 1250, 1252: the value "1252" gives
						// index 1. A non-numeric value or an unknown key gives -1.
						if (int.TryParse(codePage, out var val) && this.CodePageList.ContainsKey(val))
						{
							this.SelectedIndexCodePage = Array.IndexOf(this.CodePageList.Keys.ToArray(), val);
						}
						else
						{
							this.SelectedIndexCodePage = -1;
						}

						// The new value is saved to the selected profile file and to the in-memory
						// profile. If any step throws, codePage keeps the new text and only a
						// change notification is raised.
						ProfileSettingsHelper.SaveOneProperty(Profiles[SelectedProfile].Path, "CodePage", value);

                        ProfileConfiguration.CurrentProfile.CodePage = int.Parse(value);
                        OnPropertyChanged("CodePage");
					}
				}
				catch
				{
					this.OnPropertyChanged("CodePage");
				}
			}
		}

		public Dictionary<int, string> CodePageList
		{
			get
			{
				return SnapshotConfiguration.CodePageList;
			}
		}

		public EntryPointModel SelectedEntryPoint
		{
			get
			{
				return selectedEntryPoint;
			}

			set
			{
				// A null assignment is ignored, so the selection can be switched but never cleared
				// here.
				if (value == null || value == this.selectedEntryPoint)
				{
					return;
				}

				// Only one entry point carries IsPrimaryDataContainer at a time: the old one is
				// unmarked before the new one is marked.
				if (this.selectedEntryPoint != null)
				{
					this.selectedEntryPoint.IsPrimaryDataContainer = false;
				}

				this.selectedEntryPoint = value;
				this.selectedEntryPoint.IsPrimaryDataContainer = true;
				this.OnPropertyChanged("SelectedEntryPoint");

				// The DAT name is taken from the entry point only while it is blank. The
				// DatFileName setter then turns ".exe" into ".dat".
				if (string.IsNullOrWhiteSpace(DatFileName))
				{
					DatFileName = this.selectedEntryPoint.EntryPointName;
				}
			}
		}

		public ProductInfo CurrentProductInfo { get; private set; }

		public MonitoringFile CurrentVendorMsiInfo
		{
			get
			{
				return currentVendorMsiInfo;
			}

			set
			{
				currentVendorMsiInfo = value;
				this.OnPropertyChanged("CurrentVendorMsiInfo");
			}
		}

		public string MstProductCode
		{
			get
			{
				// Reading has a side effect: a non-blank code from the vendor MSI is copied into
				// the fallback field and returned in place of any code set earlier.
				if (currentVendorMsiInfo != null && !string.IsNullOrWhiteSpace(currentVendorMsiInfo.ProductCode))
				{
					mstProductCode = currentVendorMsiInfo.ProductCode;
				}

				return mstProductCode;
			}

			set
			{
				if (value == this.mstProductCode)
				{
					return;
				}

				mstProductCode = value;

				// The new code is also written into the vendor MSI info, so the next read returns
				// it and does not revert to an older value.
				if (currentVendorMsiInfo != null)
				{
					currentVendorMsiInfo.ProductCode = mstProductCode;
				}

				this.OnPropertyChanged("MstProductCode");
			}
		}

		public string MstUpgradeCode
		{
			get
			{
				if (currentVendorMsiInfo != null && !string.IsNullOrWhiteSpace(currentVendorMsiInfo.UpgradeCode))
				{
					mstUpgradeCode = currentVendorMsiInfo.UpgradeCode;
				}

				return mstUpgradeCode;
			}

			set
			{
				if (value == this.mstUpgradeCode)
				{
					return;
				}

				mstUpgradeCode = value;

				if (currentVendorMsiInfo != null)
				{
					currentVendorMsiInfo.UpgradeCode = mstUpgradeCode;
				}

				this.OnPropertyChanged("MstUpgradeCode");
			}
		}

		public string DatFileName
		{
			get
			{
				return Context.DiffModel.ThinAppParams.DatFileName;
			}

			set
			{
				var processingDatFileName = string.Empty;
				// The check is case-sensitive and Replace changes every occurrence. "Tool.exe"
				// becomes "Tool.dat", while "TOOL.EXE" is stored unchanged.
				if (!string.IsNullOrEmpty(value) && value.Contains(".exe"))
				{
					processingDatFileName = value.Replace(".exe", ".dat");
				}

				Context.DiffModel.ThinAppParams.DatFileName = string.IsNullOrEmpty(processingDatFileName) ? value : processingDatFileName;
				this.OnPropertyChanged("DatFileName");
			}
		}

		public DispatchedObservableCollection<MonitoringFile> DetectedMsi
		{
			get { return PackageContextManager.Instance.GetContext().DetectedMsi; }
		}

		public List<EntryPointModel> EntryPointList
		{
			get
			{
				return Context.EntryPointList;
			}
		}

		public SynchronizedObservableCollection<MonitoringFile> FoundFiles
		{
			get
			{
				return PackageContextManager.Instance.GetContext().FoundFiles;
			}
		}

		public ICommand GenerateProductCodeCommand
		{
			get
			{
				return generateProductCodeCommand ?? (generateProductCodeCommand = new BaseCommand(this.GenerateProductCode));
			}
		}

		public ICommand GenerateUpgradeCodeCommand
		{
			get
			{
				return generateUpgradeCodeCommand ?? (generateUpgradeCodeCommand = new BaseCommand(this.GenerateUpgradeCode));
			}
		}

		public bool HasManyProductInfos
		{
			get { return Context.DiffModel.Products.Count > 1; }
		}

		public string InventoryName
		{
			get
			{
				return Context.DiffModel.ThinAppParams.InventoryName;
			}

			set
			{
				// An unchanged value still raises a notification, which lets bindings refresh
				// without writing to the model.
				if (Context.DiffModel.ThinAppParams.InventoryName == value)
				{
					this.OnPropertyChanged("InventoryName");
					return;
				}

				// The sandbox name is kept equal to the inventory name on every real change.
				// IsValidThinAppParams is refreshed because it depends on the name.
				Context.DiffModel.ThinAppParams.SandboxName = Context.DiffModel.ThinAppParams.InventoryName = value;
				this.OnPropertyChanged("InventoryName");
				this.OnPropertyChanged("IsValidThinAppParams");
			}
		}

		public bool IsAltArchitectureShortcut
		{
			get
			{
				return Context.DiffModel.ThinAppParams.IsAltArchitectureShortcut;
			}

			set
			{
				if (Context.DiffModel.ThinAppParams.IsAltArchitectureShortcut == value)
				{
					return;
				}

				Context.DiffModel.ThinAppParams.IsAltArchitectureShortcut = value;
				this.OnPropertyChanged("IsAltArchitectureShortcut");
			}
		}

		public bool IsAppv5Checked
		{
			get
			{
				return isAppv5Checked;
			}

			set
			{
				if (value != isAppv5Checked)
				{
					isAppv5Checked = value;
					if (isAppv5Checked)
					{
						GeneralConfiguration.PackageType = PackageType.AppV5;
					}

					UpdateWindowTitle();
					this.OnPropertyChanged("IsAppv5Checked");
				}

				// The GUID controls are locked on every assignment of true, even when App-V 5 was
				// already checked.
				if (value)
				{
					MethodForGUIDMstOrAppvOrAppv5Checked();
				}

				// The reload and notification run even when the value is unchanged or false, so
				// they also run when another type is chosen.
				ReloadTemplateSummaryInfo();
				this.OnPropertyChanged("OpenMsiButtonText");
			}
		}

		public bool IsAppXChecked
		{
			get
			{
				return isAppXChecked;
			}

			set
			{
				if (value != isAppXChecked)
				{
					isAppXChecked = value;
					if (isAppXChecked)
					{
						GeneralConfiguration.PackageType = PackageType.AppX;
					}

					UpdateWindowTitle();
					this.OnPropertyChanged("IsAppXChecked");
				}

				ReloadTemplateSummaryInfo();
				this.OnPropertyChanged("OpenMsiButtonText");
			}
		}

		public bool IsUwpChecked
		{
			get
			{
				return isUwpChecked;
			}

			set
			{
				if (value != isUwpChecked)
				{
					isUwpChecked = value;
					if (isUwpChecked)
					{
						// The UWP choice records the same AppX package type as IsAppXChecked.
						GeneralConfiguration.PackageType = PackageType.AppX;
					}

					UpdateWindowTitle();
					this.OnPropertyChanged("IsUwpChecked");
				}

				ReloadTemplateSummaryInfo();
				this.OnPropertyChanged("OpenMsiButtonText");
			}
		}

		private void UpdateWindowTitle()
		{
			var changeWindowTitleEvent = new ChangeWindowTitleEvent();
			Messenger.Default.Send(changeWindowTitleEvent);
		}

		public bool IsCheckedGenerateGUID
		{
			get
			{
				return isCheckedGenerateGUID;
			}

			set
			{
				isCheckedGenerateGUID = value;
				this.OnPropertyChanged("IsCheckedGenerateGUID");
			}
		}

		public bool IsCompressPackage
		{
			get
			{
				// The enum is read as its integer value, and any nonzero value counts as
				// compressed. The setter only ever stores Yes or No.
				return Convert.ToBoolean((int)Context.DiffModel.ThinAppParams.CompressionType);
			}

			set
			{
				Context.DiffModel.ThinAppParams.CompressionType = value
					? CompressionState.Yes
					: CompressionState.No;
				this.OnPropertyChanged("IsCompressPackage");
			}
		}

		public bool IsCustomFolder
		{
			get
			{
				return !isUserProfile;
			}

			set
			{
				// Only the shared field changes here. The sandbox path is cleared only through the
				// IsUserProfile setter.
				isUserProfile = !value;
				this.OnPropertyChanged("IsCustomFolder");
				this.OnPropertyChanged("IsUserProfile");
			}
		}

		public bool IsEnabledButtonProductCode
		{
			get
			{
				return isEnabledButtonProductCode;
			}

			set
			{
				isEnabledButtonProductCode = value;
				this.OnPropertyChanged("IsEnabledButtonProductCode");
			}
		}

		public bool IsEnabledButtonUpgradeCode
		{
			get
			{
				return isEnabledButtonUpgradeCode;
			}

			set
			{
				isEnabledButtonUpgradeCode = value;
				this.OnPropertyChanged("IsEnabledButtonUpgradeCode");
			}
		}

		public bool IsEnabledCheckBoxGenerateGUID
		{
			get
			{
				return isEnabledCheckBoxGenerateGUID;
			}

			set
			{
				isEnabledCheckBoxGenerateGUID = value;
				this.OnPropertyChanged("IsEnabledCheckBoxGenerateGUID");
			}
		}

		public bool IsEnabledProductCode
		{
			get
			{
				return isEnabledProductCode;
			}

			set
			{
				isEnabledProductCode = value;
				this.OnPropertyChanged("IsEnabledProductCode");
			}
		}

		public bool IsEnabledUpgradeCode
		{
			get
			{
				return isEnabledUpgradeCode;
			}

			set
			{
				isEnabledUpgradeCode = value;
				this.OnPropertyChanged("IsEnabledUpgradeCode");
			}
		}

		public bool IsGenerateMsiThinApp
		{
			get
			{
				return Context.DiffModel.ThinAppParams.IsGenerateMsi;
			}

			set
			{
				Context.DiffModel.ThinAppParams.IsGenerateMsi = value;
				this.OnPropertyChanged("IsGenerateMsiThinApp");
			}
		}

		public bool IsIncorrectMsiFileName
		{
			get
			{
				return Context.IsIncorrectMsiFileName;
			}

			set
			{
				Context.IsIncorrectMsiFileName = value;
				this.OnPropertyChanged("IsIncorrectMsiFileName");
			}
		}

		public bool IsIncorrectMstFileName
		{
			get
			{
				return Context.IsIncorrectMstFileName;
			}

			set
			{
				Context.IsIncorrectMstFileName = value;
				this.OnPropertyChanged("IsIncorrectMstFileName");
			}
		}

		public bool IsLoadDotNetFromSystem
		{
			get
			{
				return Context.DiffModel.ThinAppParams.IsLoadDotNetFromSystem;
			}

			set
			{
				if (Context.DiffModel.ThinAppParams.IsLoadDotNetFromSystem == value)
				{
					return;
				}

				Context.DiffModel.ThinAppParams.IsLoadDotNetFromSystem = value;
				this.OnPropertyChanged("IsLoadDotNetFromSystem");
			}
		}

		public bool IsMsiChecked
		{
			get
			{
				return isMsiChecked;
			}

			set
			{
				if (value != isMsiChecked)
				{
					isMsiChecked = value;
					if (isMsiChecked)
					{
						GeneralConfiguration.PackageType = PackageType.Msi;
					}

					UpdateWindowTitle();
					IsEnabledCheckBoxGenerateGUID = true;
					// Restores the generate-GUID checkbox to its state from the last MSI-mode
					// toggle, when one exists.
					if (lastStateCheckBoxGenerateGUID != null)
					{
						IsCheckedGenerateGUID = (bool)lastStateCheckBoxGenerateGUID;
					}

					this.OnPropertyChanged("IsMsiChecked");
					// IsMsiMstAppChecked is derived from this flag and IsMstChecked, so both
					// setters notify it.
					this.OnPropertyChanged("IsMsiMstAppChecked");
				}

				ReloadTemplateSummaryInfo();
				this.OnPropertyChanged("OpenMsiButtonText");
			}
		}

		public bool IsMstChecked
		{
			get
			{
				return isMstChecked;
			}

			set
			{
				if (value != isMstChecked)
				{
					isMstChecked = value;
					if (isMstChecked)
					{
						GeneralConfiguration.PackageType = PackageType.Mst;
					}

					UpdateWindowTitle();
					this.OnPropertyChanged("IsMstChecked");
					this.OnPropertyChanged("IsMsiMstAppChecked");
				}

				ReloadTemplateSummaryInfo();
				this.OnPropertyChanged("OpenMsiButtonText");
			}
		}

		public bool IsPackageCreationTabSelected
		{
			get
			{
				return isPackageCreationTabSelected;
			}

			set
			{
				if (value == isPackageCreationTabSelected)
				{
					return;
				}

				isPackageCreationTabSelected = value;
				this.OnPropertyChanged("IsPackageCreationTabSelected");
			}
		}

		public bool IsValidThinAppParams
		{
			get
			{
				// Only ThinApp has requirements. For any other type, the parameters always count
				// as valid.
				if (!IsThinAppChecked)
				{
					return true;
				}

				// ThinApp needs at least one selected entry point and a non-blank inventory name.
				return
					EntryPointList.Any(x => x.IsSelectedEntryPoint) &&
					!string.IsNullOrWhiteSpace(InventoryName);
			}
		}

		public bool IsMsiMstAppChecked
		{
			get
			{
				return this.IsMsiChecked || this.IsMstChecked;
			}
		}

		public bool IsThinAppChecked
		{
			get
			{
				return isThinAppChecked;
			}

			set
			{
				if (value != isThinAppChecked)
				{
					isThinAppChecked = value;
					if (isThinAppChecked)
					{
						GeneralConfiguration.PackageType = PackageType.ThinApp;
					}

					UpdateWindowTitle();
					this.OnPropertyChanged("InventoryName");
					this.OnPropertyChanged("IsThinAppChecked");
					this.OnPropertyChanged("IsValidThinAppParams");
				}

				ReloadTemplateSummaryInfo();
				this.OnPropertyChanged("OpenMsiButtonText");
			}
		}

		public bool IsUseDatFile
		{
			get
			{
				return Context.DiffModel.ThinAppParams.IsUseDatFile;
			}

			set
			{
				Context.DiffModel.ThinAppParams.IsUseDatFile = value;
				this.OnPropertyChanged("IsUseDatFile");
				this.OnPropertyChanged("IsUseEntryPoint");
			}
		}

		public bool IsUseEntryPoint
		{
			get
			{
				// Reports false for as long as a package build runs, whatever the DAT setting is,
				// so entry-point controls bound to it switch off during the build.
				if (Context.CreatePackageIsRunning)
				{
					return false;
				}

				return !Context.DiffModel.ThinAppParams.IsUseDatFile;
			}

			set
			{
				Context.DiffModel.ThinAppParams.IsUseDatFile = !value;
				this.OnPropertyChanged("IsUseDatFile");
				this.OnPropertyChanged("IsUseEntryPoint");
			}
		}

		public bool IsUserProfile
		{
			get
			{
				return isUserProfile;
			}

			set
			{
				isUserProfile = value;
				this.OnPropertyChanged("IsUserProfile");
				this.OnPropertyChanged("IsCustomFolder");

				// Switching to the user profile also clears a stored custom sandbox path.
				if (isUserProfile && !string.IsNullOrEmpty(this.SandboxPath))
				{
					SandboxPath = string.Empty;
				}
			}
		}

		public bool IsWow64
		{
			get
			{
				return Context.DiffModel.ThinAppParams.IsWow64;
			}

			set
			{
				if (Context.DiffModel.ThinAppParams.IsWow64 == value)
				{
					return;
				}

				Context.DiffModel.ThinAppParams.IsWow64 = value;
				this.OnPropertyChanged("IsWow64");
			}
		}

		public IEnumerable<IsolationMode> IsolationMode
		{
			// Offers every value of the IsolationMode enum for the isolation-mode choice.
			get { return Enum.GetValues(typeof(IsolationMode)).Cast<IsolationMode>(); }
		}

		public string MsiFileName
		{
			get
			{
				// Returns the same full path as MsiFilePath. The MsiFilePath setter notifies both
				// names.
				return Context.MsiFilePath;
			}
		}

		public string MsiFileNameThinApp
		{
			get
			{
				return Context.DiffModel.ThinAppParams.MsiFileName;
			}

			set
			{
				Context.DiffModel.ThinAppParams.MsiFileName = value;
				this.OnPropertyChanged("MsiFileNameThinApp");
			}
		}

		public string MsiFilePath
		{
			get
			{
				return Context.MsiFilePath;
			}

			set
			{
				if (value != Context.MsiFilePath)
				{
					Context.MsiFilePath = value;
					this.OnPropertyChanged("MsiFilePath");
					this.OnPropertyChanged("MsiFileName");
				}
			}
		}

		public string MstFileName
		{
			get
			{
				return Context.MstFileName;
			}

			set
			{
				Context.MstFileName = value;
				this.OnPropertyChanged("MstFileName");
			}
		}

		public string MstFilePath
		{
			get
			{
				return Context.MstFilePath;
			}

			set
			{
				Context.MstFilePath = value;
				this.OnPropertyChanged("MstFilePath");
			}
		}

		public ICommand OpenSettingsCommand
		{
			get
			{
				return openSettingsCommand ?? (openSettingsCommand = new BaseCommand(this.OpenSettings));
			}
		}

		public ICommand OpenTraceLogCommand
		{
			get
			{
				return openTraceLogCommand ?? (openTraceLogCommand = new BaseCommand(this.OpenTraceLog));
			}
		}

		public string[] PackageTypeList
		{
			// Index 0 is MSI and index 1 is MST, matching how SelectedPackageType maps 0 and 1.
			get { return new[] { Messages.GetText("MSI_TYPE"), Messages.GetText("MST_TYPE") }; }
		}

		public bool PrepareAndBuildThinApp
		{
			get
			{
				return prepareAndBuildThinApp;
			}

			set
			{
				prepareAndBuildThinApp = value;
				this.OnPropertyChanged("PrepareAndBuildThinApp");
				this.OnPropertyChanged("PrepareThinApp");
			}
		}

		public bool PrepareThinApp
		{
			get
			{
				// Reads prepareAndBuildThinApp inverted, so the two properties act as a pair of
				// exclusive options.
				return !prepareAndBuildThinApp;
			}

			set
			{
				prepareAndBuildThinApp = !value;
				this.OnPropertyChanged("PrepareThinApp");
				this.OnPropertyChanged("PrepareAndBuildThinApp");
			}
		}

		public List<ProductInfoShort> ProductInfoShortList { get; private set; }

		public DispatchedObservableCollection<Profile> Profiles { get; set; }

		public ICommand RunExplorerAtCommand
		{
			get
			{
				return runExplorerAtCommand ?? (runExplorerAtCommand = new BaseCommand(this.RunExplorerAt));
			}
		}

		public string SandboxPath
		{
			get
			{
				return Context.DiffModel.ThinAppParams.SandboxPath;
			}

			set
			{
				if (Context.DiffModel.ThinAppParams.SandboxPath == value)
				{
					return;
				}

				Context.DiffModel.ThinAppParams.SandboxPath = value;
				this.OnPropertyChanged("SandboxPath");
			}
		}

		public ICommand SelectBasicMsiFileCommand
		{
			get
			{
				return selectBasicMsiFileCommand ?? (selectBasicMsiFileCommand = new BaseCommand(this.SelectBasicMsiFile));
			}
		}

		public ICommand SelectMsiFilePathCommand
		{
			get
			{
				return selectMsiFilePathCommand ?? (selectMsiFilePathCommand = new BaseCommand(this.SelectMsiFilePath));
			}
		}

		public ICommand SelectSandBoxFolderCommand
		{
			get
			{
				return selectSandBoxFolderCommand ?? (selectSandBoxFolderCommand = new BaseCommand(this.SelectSandBoxFolder));
			}
		}

		public ICommand SelectThinAppFolderCommand
		{
			get
			{
				return selectThinAppFolderCommand ?? (selectThinAppFolderCommand = new BaseCommand(this.SelectThinAppFolder));
			}
		}

		public int SelectedDetectedMsi
		{
			get
			{
				return selectedDetectedMsi;
			}

			set
			{
				if (value != selectedDetectedMsi)
				{
					bool isCustomName;
					try
					{
						// Computed before the reload below changes VendorMsiFileName. An MST named
						// custom.mst for vendor setup.msi counts as custom and keeps its name. An
						// MST named setup.mst does not, and is renamed after the newly selected
						// MSI. Any exception counts as not custom.
						isCustomName = !string.IsNullOrEmpty(MstFileName) && !string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName) && !FileSystemHelper.GetFileNameWithoutExtension(MstFileName).Equals(FileSystemHelper.GetFileNameWithoutExtension(GeneralConfiguration.VendorMsiFileName));
					}
					catch
					{
						isCustomName = false;
					}

					selectedDetectedMsi = value;
					// The reload points the vendor MSI at the new index. Assigning -1 while MSIs
					// are detected runs this setter again with 0.
					ReloadTemplateSummaryInfo();
					
					// The MST path sits next to the vendor MSI with the extension swapped. Without
					// a vendor MSI it falls back to the configured MST path.
					MstFilePath = !string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName) ? ZlpPathHelper.ChangeExtension(GeneralConfiguration.VendorMsiFileName, ".mst") : GeneralConfiguration.MstFilePath;
					MstFileName = isCustomName ? MstFileName : ZlpPathHelper.GetFileNameFromFilePath(MstFilePath);
					this.OnPropertyChanged("SelectedDetectedMsi");
				}
			}
		}

		public IEnumerable<EntryPointModel> SelectedEntryPointList
		{
			get { return this.EntryPointList.Where(x => x.IsSelectedEntryPoint).AsEnumerable(); }
		}

		public IsolationMode SelectedFileSystemIsolationMode
		{
			get
			{
				return Context.DiffModel.ThinAppParams.FileSystemIsolationMode;
			}

			set
			{
				Context.DiffModel.ThinAppParams.FileSystemIsolationMode = value;
			}
		}

		public int SelectedIndexCodePage
		{
			get
			{
				return selectedIndexCodePage;
			}

			set
			{
				if (value != selectedIndexCodePage)
				{
					selectedIndexCodePage = value;
					// -1 is stored without touching CodePage, so the last code page text stays as
					// it was.
					if (selectedIndexCodePage != -1)
					{
						this.CodePage = CodePageList.Keys.ElementAt(selectedIndexCodePage).ToString(CultureInfo.InvariantCulture);
					}

					this.OnPropertyChanged("SelectedIndexCodePage");
				}
			}
		}

		public int SelectedPackageType
		{
			get
			{
				return selectedPackageType;
			}

			set
			{
				selectedPackageType = value;
				// Values other than 0, 1 and 2 leave the configured package type as it was. The
				// summary is still reloaded.
				if (value == 0)
				{
					GeneralConfiguration.PackageType = PackageType.Msi;
				}
				else if (value == 1)
				{
					GeneralConfiguration.PackageType = PackageType.Mst;
				}
				else if (value == 2)
				{
					GeneralConfiguration.PackageType = PackageType.AppV;
				}

				ReloadTemplateSummaryInfo();
				this.OnPropertyChanged("SelectedPackageType");
			}
		}

		public int SelectedProductInfoIndex
		{
			get
			{
				return selectedProductInfoIndex;
			}

			set
			{
				if (selectedProductInfoIndex == value)
				{
					return;
				}

				if (CurrentProductInfo != null)
				{
					// The previous product is unmarked before the new one is marked, so at most
					// one product carries Selected through this path.
					CurrentProductInfo.Selected = false;
				}

				selectedProductInfoIndex = value;
				// Value N selects Products[N-1].
				CurrentProductInfo = Context.DiffModel.Products[selectedProductInfoIndex - 1];
				CurrentProductInfo.Selected = true;
				this.OnPropertyChanged("CurrentProductInfo");
			}
		}

		public int SelectedProfile
		{
			get
			{
				return selectedProfile;
			}

			set
			{
				// Same change as SelectedProfileForChangeFromUI, except that the profile's summary
				// text fields are not applied.
				ProceedSelectedProfileChange(value, false);
			}
		}

		private void ProceedSelectedProfileChange(int newValue, bool useProfileSummaryInfo)
		{
			// Re-selecting the current index does nothing, so the configuration is not reloaded or
			// saved again.
			if (newValue == selectedProfile)
			{
				return;
			}

			selectedProfile = newValue;
			OnPropertyChanged("SelectedProfile");
			OnPropertyChanged("SelectedProfileForChangeFromUI");

			// -1 clears the selection without changing the configuration or the default profile
			// name.
			if (newValue == -1)
			{
				return;
			}

			// Makes the chosen profile the default, loads it as the current profile and saves the
			// per-user config. Everything below reads ProfileConfiguration.CurrentProfile.
			GeneralConfiguration.DefaultProfileName = Profiles[newValue].Name;
			ProfileConfiguration.SetCurrentPropfile(new ProfileConfiguration(GeneralConfiguration.DefaultProfileName));
			GeneralConfiguration.SavePerUserConfig();

			ReloadTemplateSummaryInfo(useProfileSummaryInfo);

			Messenger.Default.Send(new SelectedProfileChangedEvent());

			// Runs last because its setters save each changed option into
			// Profiles[SelectedProfile], which must already point at the new profile.
			LoadProfilesData();
		}

		public int SelectedProfileForChangeFromUI
		{
			get
			{
				return selectedProfile;
			}

			set
			{
				// Changes made from the UI also copy the profile's title, author, subject,
				// comments and keywords into the summary.
				ProceedSelectedProfileChange(value, true);
			}
		}

		public SummaryInfo TemplateSummaryInfo
		{
			get
			{
				return templateSummaryInfo;
			}

			set
			{
				templateSummaryInfo = value;
				// Each assignment is published to GeneralConfiguration.ActualSummaryInfo. Outside
				// MST mode it also becomes the diff model's summary, while MST mode keeps the diff
				// model's summary separate.
				GeneralConfiguration.ActualSummaryInfo = templateSummaryInfo;
				if (GeneralConfiguration.PackageType != PackageType.Mst && Context.DiffModel.Summary != templateSummaryInfo)
				{
					Context.DiffModel.Summary = templateSummaryInfo;
				}
				this.OnPropertyChanged("TemplateSummaryInfo");
			}
		}

		public string ThinAppPackageFolder
		{
			get
			{
				return GeneralConfiguration.ThinAppProjectFolderPath;
			}
		}

		public bool TransformUpdateAddFiles
		{
			get
			{
				return transformUpdateAddFiles;
			}

			set
			{
				// Only a real change is saved, to both the selected profile file and the in-memory
				// profile options.
				if (value != transformUpdateAddFiles)
				{
					transformUpdateAddFiles = value;
					SaveOneProperty("TransformUpdateAddFiles", value, TransformUpdate.AddOrDropFiles);
					this.OnPropertyChanged("TransformUpdateAddFiles");
				}
			}
		}

		public bool TransformUpdateAddRegistry
		{
			get
			{
				return transformUpdateAddRegistry;
			}

			set
			{
				if (value != transformUpdateAddRegistry)
				{
					transformUpdateAddRegistry = value;
					SaveOneProperty("TransformUpdateAddRegistry", value, TransformUpdate.AddOrDropRegistry);
					this.OnPropertyChanged("TransformUpdateAddRegistry");
				}
			}
		}

		public bool TransformUpdateFeatures
		{
			get
			{
				return transformUpdateFeatures;
			}

			set
			{
				if (value != transformUpdateFeatures)
				{
					transformUpdateFeatures = value;
					SaveOneProperty("TransformUpdateFeatures", value, TransformUpdate.Features);
					this.OnPropertyChanged("TransformUpdateFeatures");
				}
			}
		}

		public bool TransformUpdateProperties
		{
			get
			{
				return transformUpdateProperties;
			}

			set
			{
				if (value != transformUpdateProperties)
				{
					transformUpdateProperties = value;
					SaveOneProperty("TransformUpdateProperties", value, TransformUpdate.Properties);
					this.OnPropertyChanged("TransformUpdateProperties");
				}
			}
		}

		public bool TransformUpdateUpdateFiles
		{
			get
			{
				return transformUpdateUpdateFiles;
			}

			set
			{
				if (value != transformUpdateUpdateFiles)
				{
					transformUpdateUpdateFiles = value;
					SaveOneProperty("TransformUpdateUpdateFiles", value, TransformUpdate.UpdateFiles);
					this.OnPropertyChanged("TransformUpdateUpdateFiles");
				}
			}
		}

		public bool TransformUpdateUpdateRegistry
		{
			get
			{
				return transformUpdateUpdateRegistry;
			}

			set
			{
				if (value != transformUpdateUpdateRegistry)
				{
					transformUpdateUpdateRegistry = value;
					SaveOneProperty("TransformUpdateUpdateRegistry", value, TransformUpdate.UpdateRegistry);
					this.OnPropertyChanged("TransformUpdateUpdateRegistry");
				}
			}
		}

		public ICommand UnChekedGenerateGUIDCommand
		{
			get
			{
				return unChekedGenerateGUIDCommand
					?? (unChekedGenerateGUIDCommand = new BaseCommand(this.UnChackedGenerateGUID));
			}
		}

		public bool CheckForInstallDir()
		{
			string installDir = Context.DiffModel.InstallDir;
			List<string> installDirs = new List<string>();
			// FillInstallDirs returns a negative index when the install directory is not among the
			// directories it collects. The user is warned and may still continue.
			var installDirIndex = Context.DiffModel.FillInstallDirs(ref installDirs, installDir);
			if (installDirIndex < 0)
			{
				var title = Messages.GetText("INSTALLDIR_EXCLUDED_TITLE");
				var message = Messages.GetText("INSTALLDIR_EXCLUDED");
				var res = MsgBoxWPFWrapper.ShowMessage(title, string.Format(message, installDir), false);
				// Only Cancel stops the caller. Any other button returns true.
				if (res.ButtonClicked == System.Windows.MessageBoxResult.Cancel)
				{
					return false;
				}
			}

			return true;
		}

		public void GenerateProductCodeAndUpgradeCode()
		{
			// With generate-GUID checked, both codes are replaced every time. Otherwise a code is
			// generated only when both the product's code and the MST code are empty.
			if (IsCheckedGenerateGUID)
			{
				// Each command writes the MSI product info when MSI is checked and the MST code
				// when MST is checked.
				this.GenerateProductCodeCommand.Execute(null);
				this.GenerateUpgradeCodeCommand.Execute(null);
			}
			else
			{
				if (string.IsNullOrEmpty(this.CurrentProductInfo.ProductCode) && string.IsNullOrEmpty(this.MstProductCode))
				{
					this.GenerateProductCodeCommand.Execute(null);
				}

				if (string.IsNullOrEmpty(this.CurrentProductInfo.UpgradeCode) && string.IsNullOrEmpty(this.MstUpgradeCode))
				{
					this.GenerateUpgradeCodeCommand.Execute(null);
				}
			}
		}

		public void UpdateProfileList(bool useProfileSummaryInfo = false)
		{
			// The list is rebuilt from the *.profile files in the per-user profiles folder.
			this.Profiles.Clear();
			foreach (var file in ZlpIOHelper.GetFiles(GeneralConfiguration.ProfilesFolder, "*.profile"))
			{
				this.Profiles.Add(new Profile(file.FullName));
			}

			if (!this.Profiles.Any())
			{
				try
				{
					// With no user profiles, the first .profile file found in the application's
					// Profiles folder is copied into the user folder and selected. The extension
					// match is case-sensitive.
					foreach (var perMachineProfilesFile in ZlpIOHelper.GetFiles(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles"), "*.*"))
					{
						string extension = ZlpPathHelper.GetExtension(perMachineProfilesFile.FullName);
						string fileName = ZlpPathHelper.GetFileNameFromFilePath(perMachineProfilesFile.FullName);

						if (extension != null && (extension.Equals(".profile") && fileName != null))
						{
							ZlpIOHelper.CopyFile(perMachineProfilesFile.FullName, ZlpPathHelper.Combine(GeneralConfiguration.ProfilesFolder, fileName), true);

							this.Profiles.Add(new Profile(ZlpPathHelper.Combine(GeneralConfiguration.ProfilesFolder, fileName)));
							ProceedSelectedProfileChange(0, useProfileSummaryInfo);
							Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Info, "Didn't find any profile. Copied default profile from perMachine folder.", string.Empty, null));
							return;
						}
					}

					// No profile could be copied: the default name is cleared and an error is
					// logged. The selection below then resolves to -1, since the list is empty.
					GeneralConfiguration.DefaultProfileName = string.Empty;
					Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, "Can't find any profile. Please create new one.", string.Empty, null));
				}
				catch
				{
					// Any failure while listing or copying leaves no profile selected.
					ProceedSelectedProfileChange(-1, useProfileSummaryInfo);
					return;
				}
			}

			// Selects the profile whose name matches the configured default. If none matches, the
			// first profile is taken.
			ProceedSelectedProfileChange(this.Profiles.IndexOf(this.Profiles.FirstOrDefault(el => el.Name == GeneralConfiguration.DefaultProfileName)), useProfileSummaryInfo);
			if (this.SelectedProfile == -1 && this.Profiles.Any())
			{
				ProceedSelectedProfileChange(0, useProfileSummaryInfo);
			}
		}

		public void UpdateSelectedEntryPoints()
		{
			this.OnPropertyChanged("EntryPointList");
			this.OnPropertyChanged("SelectedEntryPointList");
			this.OnPropertyChanged("IsValidThinAppParams");

			// Makes the first selected entry point the primary one when none is set. If none is
			// selected, the setter ignores the null.
			if (SelectedEntryPoint == null)
			{
				SelectedEntryPoint = this.SelectedEntryPointList.FirstOrDefault();
			}
		}

		private string GetInventoryName()
		{
			// The name falls back in this order: the stored inventory name, the product name, the
			// vendor MSI's product name, then the diff file's name without its extension. With a
			// blank product this yields "App name".
			string result = Context.DiffModel.ThinAppParams.InventoryName;
			if (!string.IsNullOrWhiteSpace(result))
			{
				return result;
			}

			result = CurrentProductInfo.Name;
			if (!string.IsNullOrWhiteSpace(result))
			{
				return result;
			}

			if (CurrentVendorMsiInfo != null && !string.IsNullOrWhiteSpace(CurrentVendorMsiInfo.ProductName))
			{
				result = CurrentVendorMsiInfo.ProductName;
			}
			else
			{
				result = ZlpPathHelper.GetFileNameWithoutExtension(GeneralConfiguration.DiffFileLocation);
			}

			return result;
		}

		private void CheckedGenerateGUID(object args)
		{
			// Only in MSI mode, the code fields and buttons are locked and the checkbox state is
			// remembered for the IsMsiChecked setter.
			if (isMsiChecked)
			{
				this.IsEnabledProductCode = false;
				this.IsEnabledUpgradeCode = false;
				this.IsEnabledButtonProductCode = false;
				this.IsEnabledButtonUpgradeCode = false;
				this.lastStateCheckBoxGenerateGUID = IsCheckedGenerateGUID;
			}
		}

		private void FillFoundedListOfMsi()
		{
			// If the waiting-for-user-action form is not available, nothing here changes.
			var wrapper = Pools.GetWrapper(FormName.WaitingForUserAction) as WaitingForUserActionWrapper;
			if (wrapper != null)
			{
				wrapper.WaitingForUserActionModel.LoadFoundList();
				// Only found files that are MSIs and checked by the user become detected MSIs.
				var packages = wrapper.FoundFiles.Where(item => item.IsMsi && item.IsChecked).ToList();

				if (packages.Any())
				{
					DetectedMsi.Clear();

					foreach (var package in packages)
					{
						DetectedMsi.Add(package);
					}

					// Prefers a copied, uncorrupted MSI that has a log. If there is none, any
					// copied, uncorrupted MSI is used.
					var monitoringFile = DetectedMsi.FirstOrDefault(el => el.IsCopied && el.HasLog && !el.IsCorrupted)
						?? DetectedMsi.FirstOrDefault(el => el.IsCopied && !el.IsCorrupted);

					if (monitoringFile != null)
					{
						monitoringFile.LoadProperties(false);
						// The vendor MSI path and the other form's MST path are set before
						// SelectedDetectedMsi, whose setter reloads summary info from them.
						GeneralConfiguration.VendorMsiFileName = monitoringFile.FoundMsiFile.TempPath;
						wrapper.MstFilePath = !string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName) ? ZlpPathHelper.ChangeExtension(GeneralConfiguration.VendorMsiFileName, ".mst") : GeneralConfiguration.MstFilePath;
						wrapper.MstFileName = ZlpPathHelper.GetFileNameFromFilePath(wrapper.MstFilePath);
						SelectedDetectedMsi = this.DetectedMsi.IndexOf(monitoringFile);
						CurrentVendorMsiInfo = monitoringFile;
					}
				}
				else
				{
					// With no detected MSI, the vendor info is built around the diff file itself
					// as an MSI, and the vendor and MST names are cleared.
					var foundFile = new FoundFile
					{
						IsMsi = true,
						TempPath = GeneralConfiguration.DiffFileLocation,
						OriginalName = ZlpPathHelper.GetFileNameFromFilePath(GeneralConfiguration.DiffFileLocation)
					};

					GeneralConfiguration.VendorMsiFileName = string.Empty;
					wrapper.MstFilePath = string.Empty;
					wrapper.MstFileName = string.Empty;
					CurrentVendorMsiInfo = new MonitoringFile
					{
						IsAddedDuringMonitoring = false,
						IsChecked = true,
						FoundMsiFile = foundFile
					};
				}
			}
		}

		private CreatePackageContext Context
		{
			get
			{
				// Fetched from the manager on every access, so the wrapper always works on
				// whatever context the manager currently returns.
				return PackageContextManager.Instance.GetContext();
			}
		}

		private void GenerateProductCode(object args)
		{
			if (isMsiChecked)
			{
				CurrentProductInfo.ProductCode = NewGuid;
				this.OnPropertyChanged("CurrentProductInfo");
			}

			if (isMstChecked)
			{
				this.MstProductCode = NewGuid;
			}
		}

		private void GenerateUpgradeCode(object args)
		{
			if (isMsiChecked)
			{
				CurrentProductInfo.UpgradeCode = NewGuid;
				this.OnPropertyChanged("CurrentProductInfo");
			}

			if (isMstChecked)
			{
				this.MstUpgradeCode = NewGuid;
			}
		}

		private void LoadProfilesData()
		{
			// Each assignment goes through a setter that saves only real changes. Values matching
			// the current fields are not written back.
			TransformUpdateProperties = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.Properties];
			TransformUpdateFeatures = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.Features];
			TransformUpdateUpdateFiles = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.UpdateFiles];
			TransformUpdateAddFiles = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.AddOrDropFiles];
			TransformUpdateAddRegistry = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.AddOrDropRegistry];
			TransformUpdateUpdateRegistry = ProfileConfiguration.CurrentProfile.TransformUpdateOptions[TransformUpdate.UpdateRegistry];
			CodePage = ProfileConfiguration.CurrentProfile.CodePage.ToString(CultureInfo.InvariantCulture);
		}

		private void MethodForGUIDMsiChecked()
		{
			this.IsEnabledButtonProductCode = true;
			this.IsEnabledButtonUpgradeCode = true;
			this.IsEnabledCheckBoxGenerateGUID = true;
			// Runs CheckedGenerateGUID, which in MSI mode disables the code fields and buttons
			// again.
			this.CheckedGenerateGUIDCommand.Execute(null);
		}

		private void MethodForGUIDMstOrAppvOrAppv5Checked()
		{
			this.IsEnabledButtonProductCode = false;
			this.IsEnabledButtonUpgradeCode = false;
			this.IsEnabledProductCode = false;
			this.IsEnabledUpgradeCode = false;
			this.IsEnabledCheckBoxGenerateGUID = false;
		}

		private void OpenSettings(object args)
		{
			// After the settings form call returns, the profile list and options are reloaded from
			// the profile files.
			Pools.Show(FormName.ProfileSettings);
			UpdateProfileList();
			LoadProfilesData();
		}

		private void OpenTraceLog(object args)
		{
			string logPath = Logger.GetLogFileName();
			// Starts a process whose file name is the log path, without waiting for it.
			var proc = new Process
			{
				EnableRaisingEvents = false,
				StartInfo =
				{
					FileName = logPath
				}
			};

			proc.Start();
		}

		public void ReloadTemplateSummaryInfo(bool useProfileSummaryInfo = false)
		{
			// An unselected index with entries present becomes 0, so the vendor MSI below always
			// has a valid source.
			if (this.DetectedMsi != null && this.DetectedMsi.Count > 0 && SelectedDetectedMsi == -1)
			{
				SelectedDetectedMsi = 0;
			}

			if (this.DetectedMsi != null && this.DetectedMsi.Count > 0 && SelectedDetectedMsi != -1)
			{
				GeneralConfiguration.VendorMsiFileName = DetectedMsi[SelectedDetectedMsi].FoundMsiFile.TempPath;
				this.CurrentVendorMsiInfo = DetectedMsi[SelectedDetectedMsi];
			}

			// MST mode reads summary info from the vendor MSI. Other types read it from the
			// current profile's basic MSI template.
			var path = GeneralConfiguration.PackageType == PackageType.Mst ? GeneralConfiguration.VendorMsiFileName : ProfileConfiguration.CurrentProfile.BasicMSIPath;
			// When the diff model already has a summary outside MST mode, it is reused and no file
			// is opened.
			if (GeneralConfiguration.PackageType != PackageType.Mst && Context.DiffModel.Summary != null)
			{
				if (!useProfileSummaryInfo)
				{
					TemplateSummaryInfo = Context.DiffModel.Summary;
				}
				else
				{
					// Only the five text fields come from the profile; Platform, Languages and
					// Codepage stay as the project has them.
					TemplateSummaryInfo = Context.DiffModel.Summary;
					TemplateSummaryInfo.Title = ProfileConfiguration.CurrentProfile?.GetSummaryInfo(SummaryId.msiiSummaryInfoTitle.ToString()) ?? string.Empty;
					TemplateSummaryInfo.Author = ProfileConfiguration.CurrentProfile?.GetSummaryInfo(SummaryId.msiiSummaryInfoAuthor.ToString()) ?? string.Empty;
					TemplateSummaryInfo.Subject = ProfileConfiguration.CurrentProfile?.GetSummaryInfo(SummaryId.msiiSummaryInfoSubject.ToString()) ?? string.Empty;
					TemplateSummaryInfo.Comments = ProfileConfiguration.CurrentProfile?.GetSummaryInfo(SummaryId.msiiSummaryInfoComments.ToString()) ?? string.Empty;
					TemplateSummaryInfo.Keywords = ProfileConfiguration.CurrentProfile?.GetSummaryInfo(SummaryId.msiiSummaryInfoKeywords.ToString()) ?? string.Empty;
					this.OnPropertyChanged("TemplateSummaryInfo");
				}

				return;
			}

			if (!ZlpIOHelper.FileExists(path))
			{
				// A missing source file gives an empty summary.
				TemplateSummaryInfo = new SummaryInfo();
				return;
			}

			using (var facade = Facade.CreateFacade(path, true))
			{
				if (facade == null)
				{
					Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("FAILED_OPEN_MSI"), path), string.Empty, null));

					return;
				}

				// In MST mode, properties are refreshed from the open file only when it is the
				// file behind the current vendor info.
				if (GeneralConfiguration.PackageType == PackageType.Mst && CurrentVendorMsiInfo != null && string.Equals(CurrentVendorMsiInfo.FoundMsiFile.TempPath, path))
				{
					FillPropertiesForFoundFile(CurrentVendorMsiInfo.FoundMsiFile, facade);
					this.OnPropertyChanged("CurrentVendorMsiInfo");
				}

				// On failure the template stays as it was, with no log entry.
				if (facade.GetSummaryInfo(out SummaryInfo summaryInfo) != MSIERROR.MSI_SUCCESS)
				{
					return;
				}

				if (Context.DiffModel != null
					&& (GeneralConfiguration.PackageType != PackageType.Mst))
				{
					summaryInfo.Platform = "Autodetect";
				}

				// For a first summary outside MST mode, the profile's predefined properties are
				// applied and the result is marked unchanged. Setting the template then also fills
				// the diff model's summary, and the diff file is saved with it.
				if ((GeneralConfiguration.PackageType != PackageType.Mst) && (this.Context.DiffModel.Summary == null))
				{
					ProfileConfiguration.CurrentProfile.AddPredefinedSummaryInfoPropertiesFromProfile(summaryInfo);
					summaryInfo.IsChanged = false;
					this.TemplateSummaryInfo = summaryInfo;
					var diffSerializer = new TSerializer<DiffFile>();
					diffSerializer.Save(Context.DiffModel, GeneralConfiguration.DiffFileLocation);
				}
				else
				{
					this.TemplateSummaryInfo = summaryInfo;
				}

				facade.Dispose();
			}
		}

		private void RunExplorerAt(object args)
		{
			// Non-string arguments are passed on as null.
			ProcessHelper.RunExplorerAt(args as string);
		}

		private void SelectBasicMsiFile(object args)
		{
			var currentPath = this.MstFilePath;
			var currentName = MstFileName;
			var index = SelectedDetectedMsi;

			// The current MST path, name and index go in by reference. Only a true result applies
			// the returned values.
			if (AddNewBasicMsiFile(this.DetectedMsi, ref currentPath, ref currentName, ref index, true))
			{
				this.MstFilePath = currentPath;
				this.MstFileName = currentName;
				// When the index changes, the SelectedDetectedMsi setter can rederive the MST path
				// and name from the newly selected MSI.
				SelectedDetectedMsi = index;
				ReloadTemplateSummaryInfo();
			}
		}

		private void SelectMsiFilePath(object args)
		{
			// The argument must be "msi" or "mst". It picks the filter and starting folder, and
			// decides which path the result is written to.
			var actionType = args as string;
			if (actionType == null)
			{
				return;
			}

			var dialog = new Microsoft.Win32.OpenFileDialog
			{
				// ReSharper disable once RedundantDefaultMemberInitializer
				CheckPathExists = true, CheckFileExists = false, AddExtension = true
			};

			if (actionType.Equals("msi"))
			{
				dialog.Filter = "MSI Files|*.msi|All files(*.*)|*.*";
				try
				{
					var dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(MsiFilePath);
					// Directories over 260 characters, directories that don't exist and any error
					// while reading the path are skipped, so the dialog opens at its default
					// location.
					if (dir.Length <= 260 && Directory.Exists(dir))
					{
						dialog.InitialDirectory = dir;
					}
				}
				catch
				{
					dialog.InitialDirectory = string.Empty;
				}
			}

			if (actionType.Equals("mst"))
			{
				dialog.Filter = "MST Files|*.mst|All files(*.*)|*.*";
				try
				{
					var dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(MstFilePath);
					if (dir.Length <= 260 && Directory.Exists(dir))
					{
						dialog.InitialDirectory = dir;
					}
				}
				catch
				{
					dialog.InitialDirectory = string.Empty;
				}
			}

			if (dialog.ShowDialog() == true)
			{
				if (actionType.Equals("msi"))
				{
					this.MsiFilePath = dialog.FileName;
				}

				if (actionType.Equals("mst"))
				{
					// The MST name is rederived from the picked path so the two stay consistent.
					this.MstFilePath = dialog.FileName;
					this.MstFileName = ZlpPathHelper.GetFileNameFromFilePath(MstFilePath);
				}
			}
		}

		private void SelectSandBoxFolder(object arg)
		{
			using (var dialog = new CommonOpenFileDialog())
			{
				dialog.IsFolderPicker = true;
				dialog.Title = Messages.GetText("Select_Sandbox_folder_path");
				// Cancelling leaves the sandbox path as it was.
				if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
				{
					SandboxPath = dialog.FileName;
				}
			}
		}

		private void SelectThinAppFolder(object arg)
		{
			using (var dialog = new CommonOpenFileDialog())
			{
				dialog.IsFolderPicker = true;
				dialog.Title = Messages.GetText("SelectThinAppFolder");
				if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
				{
					// Stored only in the global configuration. The constructor resets it to the
					// default.
					GeneralConfiguration.ThinAppProjectFolderPath = dialog.FileName;
					this.OnPropertyChanged("ThinAppPackageFolder");
				}
			}
		}

		private void UnChackedGenerateGUID(object args)
		{
			// Only in MSI mode, unchecking unlocks the code fields and buttons and remembers the
			// state for the IsMsiChecked setter.
			if (isMsiChecked)
			{
				this.IsEnabledProductCode = true;
				this.IsEnabledUpgradeCode = true;
				this.IsEnabledButtonProductCode = true;
				this.IsEnabledButtonUpgradeCode = true;
				this.IsEnabledCheckBoxGenerateGUID = true;
				this.lastStateCheckBoxGenerateGUID = IsCheckedGenerateGUID;
			}
		}

		private void SaveOneProperty(string propertyName, bool value, TransformUpdate transformUpdate)
		{
			// The option is saved to the selected profile's file and to the in-memory profile
			// options, so it needs a valid SelectedProfile.
			ProfileSettingsHelper.SaveOneProperty(this.Profiles[this.SelectedProfile].Path, propertyName, value.ToString(CultureInfo.InvariantCulture));
			ProfileConfiguration.CurrentProfile.TransformUpdateOptions[transformUpdate] = value;
		}

		#endregion
	}
}
