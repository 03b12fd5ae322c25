/*
 * Watches a set of directory trees for newly created files and keeps one shared record of the .msi
 * and .log files that appear. It also copies each new .msi into a per-package vendors_msi folder
 * in the background. StartMonitoring attaches at most one FileSystemWatcher per existing
 * directory. Each Created notification goes through FileCreated, which routes by extension to
 * AddMsiFile or AddLogFile. Found files are stored in the MsiFiles and LogFiles bags and announced
 * through the MsiFileAdded and LogFileAdded events. StopMonitoring turns the watchers off and
 * resets the started flag, so StartMonitoring can run again.
 */
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Security;
using VALVINEX.Common.Logging;
using VALVINEX.Common.Utils.Win32ApiHelpers;

namespace BusinessLayer.Utils
{
	public class FileSystemMonitor
	{
		#region Nested classes

		/// <summary>
		/// Record of one detected file; for MSI files the background copy task sets TempPath,
		/// IsCopied and IsCorrupted, while the product fields and IsCabsRechecked are left unset
		/// here.
		/// </summary>
		public class FoundFile
		{
			public string OriginalPath { get; set; }
			public string TempPath { get; set; }
			public string OriginalName { get; set; }
			public bool IsMsi { get; set; }
			public string ProductCode { get; set; }
			public string UpgradeCode { get; set; }
			public string ProductName { get; set; }
			public string Manufacturer { get; set; }
			public string ProductVersion { get; set; }
			public string ProductLanguage { get; set; }
			public bool IsCopied { get; set; }
			public bool IsCorrupted { get; set; }
			public bool IsCabsRechecked { get; set; }
		}

		#endregion

		public delegate void FileSystemChangedDelegate(FoundFile file);

		/// <summary>
		/// Single shared instance exposed through Instance; the private constructor keeps other
		/// code from creating more.
		/// </summary>
		private static readonly FileSystemMonitor instance = new FileSystemMonitor();

		/// <summary>
		/// Named mutex created on start and disposed in StopMonitoring.
		/// </summary>
		private static Mutex startMutex;

		private readonly string tempFolder;
		private bool isStarted;
		private readonly List<FileSystemWatcher> watchersPool = new List<FileSystemWatcher>();

		private FileSystemMonitor()
		{
			this.tempFolder = Environment.GetEnvironmentVariable("temp");
			MsiFiles = new ConcurrentBag<FoundFile>();
			LogFiles = new ConcurrentBag<FoundFile>();
		}

		public event FileSystemChangedDelegate MsiFileAdded;
		public event FileSystemChangedDelegate LogFileAdded;

		public static FileSystemMonitor Instance => instance;
		public ConcurrentBag<FoundFile> MsiFiles { get; set; }
		public ConcurrentBag<FoundFile> LogFiles { get; set; }

		public void OnMsiFileAdded(FoundFile file)
		{
			MsiFileAdded?.Invoke(file);
		}

		public void OnLogFileAdded(FoundFile file)
		{
			LogFileAdded?.Invoke(file);
		}

		public void StartMonitoring(List<string> listOfPaths)
		{
			if (listOfPaths == null)
			{
				throw new ArgumentNullException(nameof(listOfPaths));
			}

			// A repeated call while running is ignored, so the paths passed to that second call
			// are not watched.
			if (isStarted)
			{
				return;
			}

			foreach (string path in listOfPaths)
			{
				if (ZetaLongPaths.ZlpIOHelper.DirectoryExists(path))
				{
					AddWatcher(path);
				}
			}
			bool exists;
			// Passing true asks for initial ownership; if the named mutex already exists, the call
			// still returns it, exists is false and ownership is not granted.
			startMutex = new Mutex(true, "MSI-Generator.MonitoringStarted", out exists);


			// The bags are replaced rather than emptied, so code still holding an old bag keeps
			// the previous run's entries.
			if (!MsiFiles.IsEmpty)
			{
				MsiFiles = new ConcurrentBag<FoundFile>();
			}
			if (!LogFiles.IsEmpty)
			{
				LogFiles = new ConcurrentBag<FoundFile>();
			}

			isStarted = true;
		}

		public void StopMonitoring()
		{
			foreach (FileSystemWatcher watcher in watchersPool)
			{
				watcher.EnableRaisingEvents = false;
			}
			// Clearing the pool lets the next StartMonitoring watch the same paths again, since
			// AddWatcher skips paths already in the pool.
			watchersPool.Clear();
			isStarted = false;
			startMutex?.Dispose();
		}

		public void AddMsiFile(FileSystemEventArgs e)
		{
			Logger.Log(LogLevel.DEBUG, "FileSystemMonitor AddMsiFile invoked: {0}", e.FullPath);
			string fileName = ZetaLongPaths.ZlpPathHelper.GetFileNameFromFilePath(e.FullPath);
			// The copy goes under PackageFolder, PackageName, vendors_msi and a subfolder derived
			// from the source file name.
			string destFolder = System.IO.Path.Combine(ZetaLongPaths.ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName), "vendors_msi");
			destFolder = System.IO.Path.Combine(destFolder, FileSystemHelper.GetFileNameWithoutExtension(e.FullPath));

			if (!new ZetaLongPaths.ZlpDirectoryInfo(destFolder).Exists)
			{
				ZetaLongPaths.ZlpIOHelper.CreateDirectory(destFolder);
			}
			// For a file named setup.msi the copy target ends in \setup.msi_msiGenTmp.
			var tempFilePath = destFolder + "\\" + fileName + "_msiGenTmp";

			// A Created event for a path that FileExists already finds in MsiFiles is dropped, so
			// the same MSI is not copied twice.
			if (e.ChangeType == WatcherChangeTypes.Created && FileExists(e.FullPath))
			{
				return;
			}

			// check if file was updated and if we already include it
			if (e.ChangeType == WatcherChangeTypes.Changed &&
				!MsiFiles.Any(el => el.OriginalPath.Equals(e.FullPath) && el.IsCopied))
			{
				return;
			}

			// If the target name is taken, a time stamp is appended, e.g.
			// setup.msi_msiGenTmp14-03-27-1234567, so an earlier copy is not overwritten.
			if (ZetaLongPaths.ZlpIOHelper.FileExists(tempFilePath))
			{
				tempFilePath += DateTime.Now.ToString("HH-mm-ss-fffffff");
			}

			var newMsi = new FoundFile() { OriginalPath = e.FullPath, TempPath = tempFilePath, OriginalName = ZetaLongPaths.ZlpPathHelper.GetFileNameFromFilePath(e.Name), IsMsi = true };

			// For a Changed event the existing record is reused and reset to not copied, and its
			// TempPath is pointed at the new copy target.
			if (e.ChangeType == WatcherChangeTypes.Changed)
			{
				newMsi = MsiFiles.FirstOrDefault(el => el.OriginalPath.Equals(e.FullPath) && el.IsCopied);
				if (newMsi == null)
				{
					return;
				}
				newMsi.TempPath = tempFilePath;

				newMsi.IsCopied = false;
			}

			// Source and target are passed as a two-element array; the task tries up to three
			// times, deleting any leftover target first, and only after a successful copy sets
			// IsCorrupted from CopyTempMsiCabs and then IsCopied.
			var task = new Task((param) =>
			{
				try
				{
					int attempt = 0;
					if (param is string[] && (param as string[]).Length == 2)
					{
						while (attempt < 3)
						{
							attempt++;
							var newFileName = (param as string[])[1];
							var origFileName = (param as string[])[0];
							Logger.Log(LogLevel.TRACE, "Attempt {0}; CopyFileAction invoked; Copying file from {1} to {2}", attempt, origFileName, newFileName);
							try
							{
								if (ZetaLongPaths.ZlpIOHelper.FileExists(newFileName))
								{
									ZetaLongPaths.ZlpIOHelper.DeleteFile(newFileName);
								}

								FileSystemHelper.CopyFileWithDelay(origFileName, newFileName);
							}
							catch (Exception copyException)
							{
								Logger.Log(LogLevel.ERROR, copyException, string.Format("Attempt {0}; Failed to copy file from {1} to {2}", attempt, origFileName, newFileName));
								// A failed copy moves on to the next attempt; after the third
								// failure IsCopied stays false.
								continue;
							}

							newMsi.IsCorrupted = !FileSystemHelper.CopyTempMsiCabs(origFileName, newFileName);

							newMsi.IsCopied = true;
							Logger.Log(LogLevel.TRACE, "Attempt {0}; CopyFileAction; Successfully copied file from {1} to {2}", attempt, origFileName, newFileName);
							break;
						}
					}
				}
				catch
				{
					// Any other failure inside the task leaves the record marked as not copied.
					newMsi.IsCopied = false;
					return;
				}
				return;

			}, new[] { e.FullPath, tempFilePath });
			task.Start();
			// The record is added and announced right after the task starts, so handlers may see
			// IsCopied still false while the copy is running.
			if (e.ChangeType == WatcherChangeTypes.Created)
			{
				MsiFiles.Add(newMsi);
			}
			if (e.ChangeType == WatcherChangeTypes.Created)
			{
				OnMsiFileAdded(newMsi);
			}
		}

		/// <summary>
		/// Handler for every watcher's Created event: .msi paths go to AddMsiFile, .log paths
		/// outside the logger's folder go to AddLogFile, and anything else is ignored.
		/// </summary>
		private void FileCreated(object sender, FileSystemEventArgs e)
		{
			if (e.ChangeType == WatcherChangeTypes.Created)
			{
				if (IsMsi(e.FullPath))
				{
					Logger.Log(LogLevel.TRACE, "MSI file created during capturing: {0}", e.FullPath);
					AddMsiFile(e);
				}
				else if (IsLog(e.FullPath))
				{
					AddLogFile(e);
				}
			}
		}

		private void AddLogFile(FileSystemEventArgs e)
		{
			// The duplicate check calls FileExists, which searches MsiFiles only, not LogFiles.
			if (FileExists(e.FullPath))
			{
				return;
			}

			FoundFile curLogFile = new FoundFile() { OriginalPath = e.FullPath, OriginalName = ZetaLongPaths.ZlpPathHelper.GetFileNameFromFilePath(e.Name) };
			if (e.ChangeType == WatcherChangeTypes.Created)
			{
				LogFiles.Add(curLogFile);
			}
			if (e.ChangeType == WatcherChangeTypes.Created)
			{
				OnLogFileAdded(curLogFile);
			}
		}

		/// <summary>
		/// True when the path matches an MsiFiles entry ignoring case, first as given, then in its
		/// long form and its short form, so C:\PROGRA~1\a.msi and C:\Program Files\a.msi count as
		/// one file.
		/// </summary>
		private bool FileExists(string fileName)
		{
			if (MsiFiles.Any(item => item.OriginalPath.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
			{
				return true;
			}

			// The long form is written into a 500-character buffer by the Win32 GetLongPathName
			// call.
			System.Text.StringBuilder longPath = new System.Text.StringBuilder(500);
			Win32Api.GetLongPathName(fileName, longPath, longPath.Capacity);
			string shortPath = FileSystem.GetShortPathName(fileName);

			if (MsiFiles.Any(item => item.OriginalPath.Equals(longPath.ToString(), StringComparison.OrdinalIgnoreCase)) ||
				MsiFiles.Any(item => item.OriginalPath.Equals(shortPath, StringComparison.OrdinalIgnoreCase)))
			{
				return true;
			}

			return false;
		}

		private void AddWatcher(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				throw new ArgumentException();
			}
			if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(path))
			{
				return;
			}
			// A path already in the pool, compared ignoring case, is not watched twice.
			if (watchersPool.Any(item => item.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
			{
				return;
			}

			// Setup errors for a directory are swallowed, so that path is left unwatched and the
			// other paths are still handled.
			try
			{
				FileSystemWatcher watcher = new FileSystemWatcher(path);
				watcher.Created += FileCreated;
				// Events are raised for the whole subtree, and only file name changes are
				// reported, which covers file creation.
				watcher.IncludeSubdirectories = true;
				watcher.NotifyFilter = NotifyFilters.FileName;
				watcher.EnableRaisingEvents = true;
				watchersPool.Add(watcher);
				Logger.Log(LogLevel.TRACE, "Added file watcher for " + path);
			}
			catch (FileNotFoundException) { }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			catch (SecurityException) { }
		}

		private bool IsMsi(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				throw new ArgumentException();
			}

			string extension = ZetaLongPaths.ZlpPathHelper.GetExtension(path);
			if (string.IsNullOrEmpty(extension))
			{
				return false;
			}
			return extension.Equals(".msi", StringComparison.OrdinalIgnoreCase);
		}

		private bool IsLog(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				throw new ArgumentException();
			}
			// Files under the logger's own log folder are excluded by a case-sensitive prefix
			// test.
			if (path.StartsWith(Logger.PathToLog))
			{
				return false;
			}


			string extension = ZetaLongPaths.ZlpPathHelper.GetExtension(path);
			if (string.IsNullOrEmpty(extension))
			{
				return false;
			}
			return extension.Equals(".log", StringComparison.OrdinalIgnoreCase);
		}
	}
}
