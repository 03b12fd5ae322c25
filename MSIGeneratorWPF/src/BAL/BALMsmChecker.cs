using BusinessLayer.MsmPool;
using BusinessLayer.MsmPool.Interfaces;
using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Collections;
using BusinessLayer.Configurations;
using System.Windows;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;

namespace MSIGeneratorWPF.BAL
{
	/// <summary>
	/// MSM Pool checker class. 
	/// </summary>
	public class MsmChecker
	{
		/// <summary>
		/// Method to check for MSMs in pools.
		/// </summary>
		public static void CheckForMsm(Action showMsmWindow)
		{
			try
			{
				//create new background worker 
				Pools.BackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true };

				//attach method to be called from background
				Pools.BackgroundWorker.DoWork += BackgroundWorkerCheckForMsmDoWork;
				showMsm = showMsmWindow;
				//watch for the done event and update UI
				Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerCheckForMsmRunWorkerCompleted;
				//start check for msm
				Pools.BackgroundWorker.RunWorkerAsync();
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Error, ex, ex.Message);
			}
		}

		/// <summary>
		/// Background worker done event that takes in invokation
		/// </summary>
		static private Action showMsm;

		private static void BackgroundWorkerCheckForMsmRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
			// Without the CreateMSI wrapper nothing is shown and the reset event is never set.
			if (null == createMsiWrapper)
			{
				return;
			}

			if (e.Cancelled)
			{
				Logger.Log(LogLevel.Warning,	Messages.GetText("MSMPOOL_CANCELED"));
				// The reset event is set on every path that gets past the wrapper check, so
				// whatever waits on it is released whether the scan was cancelled, failed or
				// succeeded.
				createMsiWrapper.CheckForMsmResetEventNewDesign.Set();
			}
			else if (e.Error != null)
			{
				Logger.Log(LogLevel.Error, e.Error.Message);
				createMsiWrapper.CheckForMsmResetEventNewDesign.Set();
			}
			else
			{
				//app mode change
				GeneralConfiguration.CurrentMode = GeneralConfiguration.ModeType.CheckMsm;
				// The mode is switched before the window callback runs, so the window opens in
				// CheckMsm mode.
				showMsm();
				createMsiWrapper.CheckForMsmResetEventNewDesign.Set();
			}
		}

		/// <summary>
		/// Main search method that search the diff file and then the msm pools
		/// declared in configuration. If findings will update the internal collection.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="DoWorkEventArgs" /> instance containing the event data.</param>
		private static void BackgroundWorkerCheckForMsmDoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				var foundMsmItems = FindMsm(e);
				// FindMsm returns null only when it saw a cancellation request, so both conditions
				// end the same way: the result is marked cancelled and MsmWrapper.MsmItems keeps
				// its previous contents.
				if ((foundMsmItems == null) || Pools.BackgroundWorker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				MsmWrapper.MsmItems.Clear();
				if (foundMsmItems.Count > 0)
				{
					MsmWrapper.MsmItems = foundMsmItems;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Error, ex, ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Checks for cancellation between the expensive steps (diff load, pool load, each module)
		/// and returns null whenever one is pending.
		/// </summary>
		private static DispatchedObservableCollection<FoundMsmItem> FindMsm(DoWorkEventArgs e)
		{
			var foundMsmItems = new DispatchedObservableCollection<FoundMsmItem>();
			var diffFile = FileSystemHelper.LoadXDocumentFromExistingFile(GeneralConfiguration.DiffFileLocation);

			if (Pools.BackgroundWorker.CancellationPending)
			{
				e.Cancel = true;
				return null;
			}

			try
			{
				var serializer = new TSerializer<MachineConfiguration>();
				// First() throws InvalidOperationException when the diff file has no targetconfig
				// element. The catch below logs it and an empty collection is returned, which the
				// caller treats as a finished scan with no findings.
				MachineConfiguration mcConfig = serializer.GetObjModel(diffFile.Descendants("targetconfig").First());

				var pool = new MsmPoolCollection(GetMsmPoolList(), mcConfig);

				if (Pools.BackgroundWorker.CancellationPending)
				{
					e.Cancel = true;
					return null;
				}
				pool.Load();

				if (Pools.BackgroundWorker.CancellationPending)
				{
					e.Cancel = true;
					return null;
				}
				var msmCompare = new MsiMsmCompare();
				List<IMsmItem> foundMsm = msmCompare.FindMsmItemsFromDiff(pool, diffFile);
				List<KeyValuePair<IFileItem, IMsiFileItem>> coincidencedFiles = msmCompare.CoincidencedFileListFromDiffFile(pool, diffFile);
				foreach (IMsmItem findMsm in foundMsm)
				{
					if (Pools.BackgroundWorker.CancellationPending)
					{
						e.Cancel = true;
						return null;
					}

					List<IFileItem> found = pool.FindFiles(item => item.Msms.Contains(findMsm.PackageCode));
					var foundMsmItem = new FoundMsmItem();
					// load basic info from pool first
					foundMsmItem.Name = findMsm.Name;
					foundMsmItem.PoolPath = findMsm.Pool.MsmPoolPath;

					// then load the files
					var foundMsmFiles = new DispatchedObservableCollection<FoundMsmFile>();
					// Only captured files whose pool counterpart belongs to this module's package
					// code are taken, so a file shared by several modules appears under each of
					// them.
					List<KeyValuePair<IFileItem, IMsiFileItem>> foundMsiFiles = coincidencedFiles.FindAll(item => item.Key.Msms.Contains(findMsm.PackageCode));
					// then load the registries
					var foundMsmRegs = new DispatchedObservableCollection<FoundMsmReg>();

					foreach (IFileItem poolFile in found)
					{
						var foundMsmFile = new FoundMsmFile(poolFile);
						foundMsmFiles.Add(foundMsmFile);
					}

					foreach (var msiFile in foundMsiFiles)
					{
						var msmFile = new FoundMsmFile(msiFile.Value);

						// A file the recorded changes captured is marked RemoveFromPackage when a
						// pool file of the same module has the same name and location, compared
						// without regard to case. The captured file is still listed, so the user
						// sees it next to the pool copy.
						if (foundMsmFiles.Any(item => item.Name.Equals(msmFile.Name, StringComparison.InvariantCultureIgnoreCase)
													  && item.Location.Equals(msmFile.Location, StringComparison.InvariantCultureIgnoreCase)))
						{
							msmFile.Action = MsmResourceActionType.RemoveFromPackage;
						}

						foundMsmFiles.Add(msmFile);
					}

					if (Pools.BackgroundWorker.CancellationPending)
					{
						e.Cancel = true;
						return null;
					}
					foundMsmItem.Files = foundMsmFiles;

					List<IRegistryItem> foundRegs = pool.FindRegistries(item => item.Msms.Contains(findMsm.PackageCode));
					foreach (IRegistryItem poolRegistry in foundRegs)
					{
						var msmReg = new FoundMsmReg(poolRegistry);
						foundMsmRegs.Add(msmReg);
					}

					// Registry entries the diff holds for this module are added after the pool's
					// own entries.
					var missingRegistries = msmCompare.FindRegistriesInDiff(foundRegs, diffFile);
					foreach (var missingRegistryMsiItem in missingRegistries)
					{
						var msmReg = new FoundMsmReg(missingRegistryMsiItem);
						foundMsmRegs.Add(msmReg);
					}


					foundMsmItem.Registries = foundMsmRegs;
					foundMsmItems.Add(foundMsmItem);
				}
			}
			catch (InvalidOperationException ex)
			{
				Logger.Log(LogLevel.Error, ex, ex.Message);
			}
			
			return foundMsmItems;
		}

		private static List<string> GetMsmPoolList()
		{
			var poolList = new List<string>();
			try
			{
				//get info from pools
				var profileSettingsWrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
				// With no ProfileSettings wrapper the list stays empty, and the pool is built with
				// no locations.
				if (null != profileSettingsWrapper)
				{
					foreach (MsmPoolLocationItem item in profileSettingsWrapper.MsmPoolList)
					{
						// Disabled pool locations are skipped.
						if (item.IsEnabled)
						{
							poolList.Add(item.Path);
						}
					}
				}
				return poolList;
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Error, Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, ex.Message, ex.StackTrace);
				return poolList;
			}
		}
	}

	/// <summary>
	/// Class Msm Pool representation
	/// </summary>
	public class MsmPoolLocationItem
	{
		/// <summary>
		/// Determines if the Msm Pool is enabled to be checked.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
		/// </value>
		public bool IsEnabled
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the path.
		/// </summary>
		/// <value>
		/// The path.
		/// </value>
		public string Path
		{
			get;
			set;
		}
	}
}
