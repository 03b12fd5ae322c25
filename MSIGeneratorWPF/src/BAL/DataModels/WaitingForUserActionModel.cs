/*
 * Tracks installer and log files found while monitoring, keeping them in the found-files
 * collection held by the current package context. Log files are scanned for the product path they
 * name, and that path is matched against known MSI entries by long-path comparison. A match is
 * merged into the MSI entry; otherwise the path goes to the file system monitor. The list is saved
 * to and loaded from XML under one lock, with temp paths under the persist directory made relative
 * before writing and absolute again afterwards. It also builds the folder list to watch, reads
 * product properties from a temp MSI copy and starts or stops the ICM creator tool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using BusinessLayer.Common;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.ExternalTools;
using BusinessLayer.Utils;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Collections;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using VALVINEX.Common.Utils.Win32ApiHelpers;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.DataModels
{
    public class WaitingForUserActionModel
    {
        /// <summary>
        /// Must be assigned before UpdateProperiesAsyns is called, since that method invokes it
        /// with no null check.
        /// </summary>
        public Action UpdatePropertiesAction;

        public void UpdateProperiesAsyns()
        {
            // The task is kept only in a local, so the caller neither waits for the action nor
            // sees its exceptions.
            var t = System.Threading.Tasks.Task.Factory.StartNew(() => { UpdatePropertiesAction.Invoke(); });
        }

        /// <summary>
        /// Each access goes through to the current package context, so switching the context
        /// changes which list this property reads and replaces.
        /// </summary>
        public SynchronizedObservableCollection<MonitoringFile> FoundFiles
        {
            get { return PackageContextManager.Instance.GetContext().FoundFiles; }
            set { PackageContextManager.Instance.GetContext().FoundFiles = value; }
        }

        /// <summary>
        /// Taken only by LoadFoundList and PersistFoundList, so loading and saving never
        /// interleave; other changes to FoundFiles do not take it.
        /// </summary>
        private readonly object updateFoundFilesSync = new object();

        public void CopyCabFiles(MonitoringFile file)
        {
            // The entry is flagged before the copy starts, so it stays flagged even if the copy
            // throws.
            file.FoundMsiFile.IsCabsRechecked = true;
            FileSystemHelper.CopyTempMsiCabs(file.FoundMsiFile.OriginalPath, file.FoundMsiFile.TempPath);
        }

        public void DoStartIcmCreator()
        {
            ICMCreatorTool.Instance.Start();
        }

        public void DoStopIcmCreator()
        {
            ICMCreatorTool.Instance.StopRecording();
        }

        /// <summary>
        /// Both paths are turned into long form so an 8.3 short name and its long name compare
        /// equal, ignoring case. The first MSI entry whose path matches decides the result. It is
        /// returned only if both copies exist and the temp copy is at least as large as the
        /// original; for example, with a 1,000-byte temp copy and a 1,200-byte original, it returns
        /// null with needUpdate set to true. With no match, the result is null and needUpdate keeps
        /// the caller's value.
        /// </summary>
        public MonitoringFile GetFoundMsiFile(string originalName, ref bool needUpdate)
        {
            var originalLongPath = new StringBuilder(255);
            Win32Api.GetLongPathName(originalName, originalLongPath, originalLongPath.Capacity);

            foreach (var foundFile in FoundFiles)
            {
                if (foundFile.IsMsi)
                {
                    var foundLongPath = new StringBuilder(255);
                    Win32Api.GetLongPathName(foundFile.OriginalMsiPath, foundLongPath, foundLongPath.Capacity);
                    if (foundLongPath.ToString().Equals(originalLongPath.ToString(), StringComparison.OrdinalIgnoreCase) &&
                        ZlpIOHelper.FileExists(foundFile.TempMsiPath) && ZlpIOHelper.FileExists(foundFile.OriginalMsiPath))
                    {
                        var tempFileLen = (new ZlpFileInfo(foundFile.TempMsiPath)).Length;
                        var originalFileLen = (new ZlpFileInfo(foundFile.OriginalMsiPath)).Length;
                        if (tempFileLen >= originalFileLen)
                        {
                            needUpdate = false;
                            return foundFile;
                        }
                        else
                        {
                            needUpdate = true;
                            return null;
                        }
                    }
                }
            }
            
            return null;
        }

        public List<string> GetMonitoringList()
        {
            var list = new List<string>();

            // The machine temp folder is added first with no existence check, so later paths are
            // tested against it.
            var machineTemp = Environment.GetEnvironmentVariable("temp", EnvironmentVariableTarget.Machine);
            list.Add(machineTemp);

            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(userProfile) && ZlpIOHelper.DirectoryExists(userProfile))
                AddNewPathInMonitoringList(list, userProfile);

            // Compared with the machine value by exact string only; nesting under earlier entries
            // is handled by AddNewPathInMonitoringList.
            var userTemp = Environment.GetEnvironmentVariable("temp", EnvironmentVariableTarget.User);
            if ((userTemp != null) && (userTemp != machineTemp))
                AddNewPathInMonitoringList(list, userTemp);

            return list;
        }

        private const string RegExpProductPattern = @"/*/*/*/*/*/*/* Product: (.*)";
        
        /// <summary>
        /// Returns the path from the first matching line, in long form when the conversion gives a
        /// non-empty result and as written otherwise. Returns null when no line matches or when
        /// reading fails, which is logged.
        /// </summary>
        public string GetMsiFromLog(string logPath)
        {
            var productRegex = new Regex(RegExpProductPattern);

            try
            {
                // FileShare.ReadWrite lets the log be read while the installer still has it open
                // for writing.
                using (var reader = new StreamReader(File.Open(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    string buffer;
                    while ((buffer = reader.ReadLine()) != null)
                    {
                        var match = productRegex.Match(buffer);
                        if (match.Success)
                        {
                            string shortPath = match.Groups[1].Value;
                            var longPathBuffer = new StringBuilder(255);
                            MSIAPI.GetLongPathName(shortPath, longPathBuffer, longPathBuffer.Capacity);
                            var longPath = longPathBuffer.ToString();
                            return (string.IsNullOrEmpty(longPath) ? shortPath : longPath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, e, "error while parsing log file");
                return null;
            }
            return null;
        }

        /// <summary>
        /// Reads product fields from the temp MSI copy, filling only those still empty, then asks
        /// Windows Installer about the product code. Any failure, including an MSI that cannot be
        /// opened, yields false.
        /// </summary>
        public bool IsMsiInstalled(FileSystemMonitor.FoundFile msiItem)
        {
            try
            {
                using (var msiFacade = MSILayer.Facade.CreateFacade(msiItem.TempPath, true))
                {
                    if (msiFacade == null)
                    {
                        var logMsg = $"IsMsiInstalled; Failed to open target msi {msiItem.TempPath}";
                        Logger.Log(LogLevel.Error, logMsg);
                        // The throw only routes into the catch below, which turns it into false.
                        throw new Exception();
                    }

                    if (string.IsNullOrEmpty(msiItem.ProductCode))
                        msiItem.ProductCode = msiFacade.GetProperty("ProductCode");
                    if (string.IsNullOrEmpty(msiItem.UpgradeCode))
                        msiItem.UpgradeCode = msiFacade.GetProperty("UpgradeCode");
                    if (string.IsNullOrEmpty(msiItem.ProductName))
                        msiItem.ProductName = msiFacade.GetProperty("ProductName");
                    if (string.IsNullOrEmpty(msiItem.Manufacturer))
                        msiItem.Manufacturer = msiFacade.GetProperty("Manufacturer");
                    if (string.IsNullOrEmpty(msiItem.ProductVersion))
                        msiItem.ProductVersion = msiFacade.GetProperty("ProductVersion");
                    if (string.IsNullOrEmpty(msiItem.ProductLanguage))
                        msiItem.ProductLanguage = msiFacade.GetProperty("ProductLanguage");
                }

                var filePathLength = 0;

                // Passing a null buffer with length 0 asks only for status. Every status except
                // ERROR_UNKNOWN_PRODUCT, including a buffer-too-small reply, counts as installed.
                var status = MSIAPI.MsiGetProductInfo(msiItem.ProductCode, "InstallSource", null, ref filePathLength);

                return status != MSIERROR.ERROR_UNKNOWN_PRODUCT;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void LoadFoundList()
        {
            try
            {
                // The list is cleared before the lock is taken, so a failed load leaves it empty.
                FoundFiles.Clear();
                lock (updateFoundFilesSync)
                {
                    
                    var serializer = new XmlSerializer(FoundFiles.GetType());
                    var path = GeneralConfiguration.FoundFilesFilePath;
                    // Falls back to a file beside the configured one. For example, if
                    // C:\p\found.xml is missing and the diff file is app.diff, the fallback is
                    // C:\p\app_files\ followed by FoundFilesFileName.
                    if (!ZlpIOHelper.FileExists(path))
                        path = ZlpPathHelper.GetDirectoryPathNameFromFilePath(path) + @"\" +
                           FileSystemHelper.GetFileNameWithoutExtension(GeneralConfiguration.DiffFileLocation) + @"_files\" +
                           GeneralConfiguration.FoundFilesFileName;

                    if (ZlpIOHelper.FileExists(path))
                    {
                        var tempFile = new ZlpFileInfo(path);
                        using (var stream = new FileStream(tempFile.CreateHandle(
                                   ZetaLongPaths.Native.CreationDisposition.OpenExisting,
                                   ZetaLongPaths.Native.FileAccess.GenericRead,
                                   ZetaLongPaths.Native.FileShare.Read), FileAccess.Read))
                        {
                            // The deserialized collection replaces the context's list outright.
                            // The cast yields null if the XML root is of another type.
                            FoundFiles = serializer.Deserialize(stream) as SynchronizedObservableCollection<MonitoringFile>;
                            if (FoundFiles != null)
                                foreach (var monitoringFile in FoundFiles)
                                    monitoringFile.IsAddedDuringMonitoring = true;
                            var list = FoundFiles;
                            // Relative temp paths are rebased on the folder the file was loaded
                            // from, not on the persist directory.
                            MakeAbsolutePath(ref list, ZlpPathHelper.GetDirectoryPathNameFromFilePath(path));
                        };
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, e, "Error while LoadFoundList");
            }
        }

        /// <summary>
        /// Rewrites entries in place: a temp path starting with "." has that character replaced by
        /// the base. For example, ".\x\a.msi" with base C:\persist becomes C:\persist\x\a.msi. The
        /// base defaults to the persist directory, and paths not starting with "." are left alone.
        /// </summary>
        public static void MakeAbsolutePath(ref SynchronizedObservableCollection<MonitoringFile> list, string path = null)
        {
            if (path == null)
                path = GeneralConfiguration.GetPersistDir();
            foreach (var monitoringFile in list)
            {
                if (monitoringFile.IsMsi && !string.IsNullOrEmpty(monitoringFile.FoundMsiFile.TempPath) &&
                    (monitoringFile.FoundMsiFile.TempPath.StartsWith(".")))
                {
                    monitoringFile.FoundMsiFile.TempPath = monitoringFile.FoundMsiFile.TempPath.Remove(0, 1);
                    monitoringFile.FoundMsiFile.TempPath = path + monitoringFile.FoundMsiFile.TempPath;
                }
                if (monitoringFile.HasLog && !string.IsNullOrEmpty(monitoringFile.FoundLogFile.TempPath) &&
                    (monitoringFile.FoundLogFile.TempPath.StartsWith(".")))
                {
                    monitoringFile.FoundLogFile.TempPath = monitoringFile.FoundLogFile.TempPath.Remove(0, 1);
                    monitoringFile.FoundLogFile.TempPath = path + monitoringFile.FoundLogFile.TempPath;
                }
            }
        }

        /// <summary>
        /// Reverses MakeAbsolutePath: a temp path under the persist directory, matched ignoring
        /// case, loses that prefix and gains ".". For example, C:\persist\x\a.msi becomes
        /// .\x\a.msi. Paths outside the directory stay absolute.
        /// </summary>
        public static void MakeRelativePath(ref SynchronizedObservableCollection<MonitoringFile> list)
        {
            foreach (var monitoringFile in list)
            {
                var persistDir = GeneralConfiguration.GetPersistDir();
                if (monitoringFile.IsMsi && !string.IsNullOrEmpty(monitoringFile.FoundMsiFile.TempPath) &&
                    (monitoringFile.FoundMsiFile.TempPath.StartsWith(persistDir, StringComparison.OrdinalIgnoreCase)))
                {
                    monitoringFile.FoundMsiFile.TempPath = monitoringFile.FoundMsiFile.TempPath.Remove(0, persistDir.Length);
                    monitoringFile.FoundMsiFile.TempPath = @"." + monitoringFile.FoundMsiFile.TempPath;
                }
                if (monitoringFile.HasLog && !string.IsNullOrEmpty(monitoringFile.FoundLogFile.TempPath) &&
                    (monitoringFile.FoundLogFile.TempPath.StartsWith(persistDir, StringComparison.OrdinalIgnoreCase)))
                {
                    monitoringFile.FoundLogFile.TempPath = monitoringFile.FoundLogFile.TempPath.Remove(0, persistDir.Length);
                    monitoringFile.FoundLogFile.TempPath = @"." + monitoringFile.FoundLogFile.TempPath;
                }
            }
        }

        public void PersistFoundList()
        {
            try
            {
                lock (updateFoundFilesSync)
                {
                    var serializer = new XmlSerializer(FoundFiles.GetType());
                    var dir = GeneralConfiguration.GetPersistDir();
                    var path = GeneralConfiguration.FoundFilesFilePath;

                    if (!ZlpIOHelper.DirectoryExists(dir))
                    {
                        ZlpIOHelper.CreateDirectory(dir);
                    }

                    // File.OpenWrite does not truncate an existing file, so the old file is
                    // deleted first to avoid leftover bytes after a shorter document.
                    if (ZlpIOHelper.FileExists(path))
                        ZlpIOHelper.DeleteFile(path);

                    var list = FoundFiles;
                    // Paths are relativized on the live entries, so they stay relative only
                    // between here and the restore below, all inside the lock.
                    MakeRelativePath(ref list);
                    using (Stream stream = System.IO.File.OpenWrite(path))               
                        serializer.Serialize(stream, FoundFiles);

                    var listToRestore = FoundFiles;
                    MakeAbsolutePath(ref listToRestore, null);
                    
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, e, $"Error in persisting found_files.xml: {e.Message}");
            }
        }

        /// <summary>
        /// For each log that names a product path, a matching MSI entry with a complete temp copy
        /// takes the log and is marked Installing. Otherwise the path is passed to the monitor as a
        /// changed file when the existing copy is smaller, or as a new file when nothing matched.
        /// </summary>
        private void ProcessLogFiles(IEnumerable<MonitoringFile> logFiles)
        {
            foreach (var logFile in logFiles)
            {
                // Change notifications for these two properties are raised for every log, whether
                // or not it names a product.
                logFile.OnPropertyChanged("IsCopied");
                logFile.OnPropertyChanged("IsCorrupted");

                var originalName = GetMsiFromLog(logFile.OriginalLogPath);
                if (!string.IsNullOrEmpty(originalName))
                {
                    var needUpdate = false;
                    var msiItem = GetFoundMsiFile(originalName, ref needUpdate);
                    if (msiItem == null)
                    {
                        var directory = ZlpPathHelper.GetDirectoryPathNameFromFilePath(originalName);
                        var name = ZlpPathHelper.GetFileNameFromFilePath(originalName);
                        // Skips paths whose directory or file name part is empty, or where the two
                        // parts are equal.
                        if (!string.IsNullOrEmpty(directory) && !string.IsNullOrEmpty(name) &&
                            !string.Equals(directory, name))
                        {
                            FileSystemMonitor.Instance.AddMsiFile(
                                new FileSystemEventArgs(needUpdate ? WatcherChangeTypes.Changed : WatcherChangeTypes.Created, directory, name));
                        }
                    }
                    else
                    {
                        msiItem.FoundLogFile = logFile.FoundLogFile;
                        msiItem.State = MonitoringFile.MsiState.Installing;
                        // The log now lives on the MSI entry, so its own entry is dropped and the
                        // list is saved at once.
                        FoundFiles.Remove(logFile);
                        PersistFoundList();
                    }
                }
            }
        }

        /// <summary>
        /// Drops existing entries that start with the new path (case-sensitive), then adds the path
        /// unless an entry already prefixes it (ignoring case). For example, adding C:\Temp to
        /// [C:\Temp\a] gives [C:\Temp], while adding C:\Temp\a to [C:\Temp] leaves the list
        /// unchanged.
        /// </summary>
        private void AddNewPathInMonitoringList(List<string> list, string path)
        {
            var nestedPaths = new List<string>(list.Where(el => el.StartsWith(path)));
            foreach (var nestedPath in nestedPaths)
                list.Remove(nestedPath);
            if (!list.Any(el => path.StartsWith(el, true, CultureInfo.InvariantCulture)))
                list.Add(path);
        }
    }
}
