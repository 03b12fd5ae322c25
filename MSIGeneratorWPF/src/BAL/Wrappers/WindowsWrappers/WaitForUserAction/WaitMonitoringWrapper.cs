/*
 * Tracks whether system monitoring is running during the wait-for-user-action step, and copies the
 * log and MSI files it found into a package folder. The constructor sets the started flag from the
 * only-monitoring setting and subscribes MonitoringError to the shared SystemMonitor's error
 * event. StopMonitoring and MonitoringError both clear the flag, so the monitor is stopped, or the
 * user is sent home, at most once per start. CopyMonitoringFiles puts a log under package_logs, or
 * an MSI with its side files under vendors_msi, and then has the model persist its found list.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.BAL.DataModels;
using VALVINEX.Common.Logging;
using MSIGeneratorWPF.UI.Wizards.CaptureSupport;
using VALVINEX.Common.MessageBox;
using System;
using System.IO;
using ZetaLongPaths;
using File = System.IO.File;

namespace MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction
{
    public class WaitMonitoringWrapper : BasicWrapper
    {
        private bool isMonitoringStarted;
        private WaitingForUserActionModel waitingUserActionModel;
        private IContextWaitForUserActionWrapper contextWaitForUserActionWrapper;

        public WaitMonitoringWrapper(WaitingForUserActionModel waitingForUserActionModel, IContextWaitForUserActionWrapper contextWaitForUserActionWrapper)
        {
            IsMonitoringStarted = BusinessLayer.Configurations.GeneralConfiguration.IsOnlyMonitoring;
            this.contextWaitForUserActionWrapper = contextWaitForUserActionWrapper;
            // The monitor is a process-wide singleton, and through this handler it holds a
            // reference to this instance.
            SystemMonitoring.Common.Singleton<SystemMonitoring.SystemMonitor>.Instance.ErrorEvent += new SystemMonitoring.SystemMonitor.ErrorEventHandler(MonitoringError);
            waitingUserActionModel = waitingForUserActionModel;
        }

        /// <summary>
        /// Every error is logged, but only while the flag is set does it act. It clears the flag
        /// first, so several errors in a row give one message and one return to the home screen.
        /// </summary>
        private void MonitoringError(object sender, Exception ex)
        {
            VALVINEX.Common.Logging.Logger.Log(LogLevel.Error, ex, "Error during monitoring.");
            if (IsMonitoringStarted)
            {
                this.IsMonitoringStarted = false;
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), "Error during monitoring. Please, try again.");
                contextWaitForUserActionWrapper.BackToHomeScreen();
            }
        }

        public bool IsMonitoringStarted
        {
            get { return isMonitoringStarted; }
            set
            {
                isMonitoringStarted = value;
                OnPropertyChanged("IsMonitoringStarted");
            }
        }
        public void StopMonitoring()
        {
            // Returns at once when monitoring was not started, so a second call does not call Stop
            // again.
            if (!IsMonitoringStarted)
            {
                return;
            }
            try
            {
                SystemMonitoring.Common.Singleton<SystemMonitoring.SystemMonitor>.Instance.Stop(null);
            }
            catch (Exception ex)
            {
                VALVINEX.Common.Logging.Logger.Log(LogLevel.Error, ex, "SystemMonitor.Instance.Stop(null)");
            }
            finally
            {
                // The flag is cleared whether or not Stop threw, so bindings no longer show
                // monitoring as running.
                IsMonitoringStarted = false;
            }
        }
        /// <summary>
        /// dir is the package folder, and both target folders are built from it. Example: dir
        /// C:\Pkg gives C:\Pkg\package_logs and C:\Pkg\vendors_msi. Any exception during loading,
        /// copying or persisting is logged and swallowed, so the caller gets no failure result.
        /// </summary>
        public void CopyMonitoringFiles(MonitoringFile file, string dir)
        {
            string packageLogsFolder = Path.Combine(dir, "package_logs");
            string msiFolder = Path.Combine(dir, "vendors_msi");

            if (file.IsLog)
            {
                VALVINEX.Common.Logging.Logger.Log(LogLevel.Debug, "CopyMonitoringFiles invoked: " + file.FoundLogFile.OriginalPath);
            }
            if (file.IsMsi)
            {
                VALVINEX.Common.Logging.Logger.Log(LogLevel.Debug, "CopyMonitoringFiles invoked: " + file.FoundMsiFile.OriginalPath);
            }

            try
            {
                file.LoadProperties(true);

                // A file flagged as a log takes this branch even if it is also flagged as an MSI;
                // the MSI branch runs only for files that are not logs.
                if (file.IsLog)
                {
                    if (!ZlpIOHelper.DirectoryExists(packageLogsFolder))
                    {
                        ZlpIOHelper.CreateDirectory(packageLogsFolder);
                    }
                    var newLogFilePath =
                            Path.Combine(packageLogsFolder, ZlpPathHelper.GetFileNameFromFilePath(file.FoundLogFile.OriginalPath));

                    VALVINEX.Common.Logging.Logger.Log(LogLevel.Debug, "Copying file from " + file.OriginalLogPath + " to " + newLogFilePath);

                    // An earlier copy with the same name is deleted first. The original log stays
                    // in place, and TempPath is then pointed at the copy.
                    if (ZlpIOHelper.FileExists(newLogFilePath))
                    {
                        ZlpIOHelper.DeleteFile(newLogFilePath);
                    }
                    ZlpIOHelper.CopyFile(file.OriginalLogPath, newLogFilePath, true);
                    file.FoundLogFile.TempPath = newLogFilePath;
                }
                else if (file.IsMsi)
                {
                    // The out values are not used here. FoundMsiFile itself moves the files and
                    // updates the TempPath values.
                    FoundMsiFile(file, msiFolder, out var currentMsiDir, out var newMsiFileLocation, out var tempFilesFolder);
                }

                // Persisting runs after either branch, and also for a file that is neither a log
                // nor an MSI.
                waitingUserActionModel.PersistFoundList();
            }
            catch (Exception ex)
            {
                VALVINEX.Common.Logging.Logger.Log(LogLevel.Error, ex, ex.Message);
            }
        }

        /// <summary>
        /// Moves, rather than copies, the MSI from its temp path into a folder named after its name
        /// without extension. Example: OriginalName setup.msi with OriginalPath C:\x\setup.msi ends
        /// at vendors_msi\setup\setup.msi. Afterwards no file remains at the old temp path.
        /// </summary>
        private static void FoundMsiFile(MonitoringFile file, string msiDir, out string currentMsiDir, out string newMsiFileLocation, out string tempFilesFolder)
        {
            if (file.IsLog)
            {
                VALVINEX.Common.Logging.Logger.Log(LogLevel.Debug, "FoundMsiFile invoked: " + file.FoundLogFile.OriginalPath);
            }
            if (file.IsMsi)
            {
                VALVINEX.Common.Logging.Logger.Log(LogLevel.Debug, "FoundMsiFile invoked: " + file.FoundMsiFile.OriginalPath);
            }
            if (!ZlpIOHelper.DirectoryExists(msiDir))
            {
                ZlpIOHelper.CreateDirectory(msiDir);
            }
            currentMsiDir = Path.Combine(msiDir, BusinessLayer.Utils.FileSystemHelper.GetFileNameWithoutExtension(file.FoundMsiFile.OriginalName));
            if (!ZlpIOHelper.DirectoryExists(currentMsiDir))
            {
                ZlpIOHelper.CreateDirectory(currentMsiDir);
            }
            newMsiFileLocation = Path.Combine(currentMsiDir,
                            ZlpPathHelper.GetFileNameFromFilePath(file.FoundMsiFile.OriginalPath));

            VALVINEX.Common.Logging.Logger.Log(LogLevel.Debug, "Copying file from " + file.FoundMsiFile.TempPath + " to " + newMsiFileLocation);

            if (ZlpIOHelper.FileExists(newMsiFileLocation))
            {
                ZlpIOHelper.DeleteFile(newMsiFileLocation);
            }

            ZlpIOHelper.MoveFile(file.FoundMsiFile.TempPath, newMsiFileLocation);

            // Side files sit in a sibling folder named after the temp file plus "_files". Example:
            // temp C:\T\a.msi gives C:\T\a.msi_files. Each file in it is moved flat into the MSI
            // folder, replacing any file with the same name, and the folder is then deleted with
            // its contents.
            tempFilesFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(file.FoundMsiFile.TempPath) + "\\" + ZlpPathHelper.GetFileNameFromFilePath(file.FoundMsiFile.TempPath) + "_files";
            if (ZlpIOHelper.DirectoryExists(tempFilesFolder))
            {
                var files = ZlpIOHelper.GetFiles(tempFilesFolder, "*.*");

                foreach (var tempFile in files)
                {
                    var targetLocation = Path.Combine(currentMsiDir, ZlpPathHelper.GetFileNameFromFilePath(tempFile.FullName));
                    if (ZlpIOHelper.FileExists(targetLocation))
                    {
                        ZlpIOHelper.DeleteFile(targetLocation);
                    }
                    ZlpIOHelper.MoveFile(tempFile.FullName, targetLocation);
                }
                ZlpIOHelper.DeleteDirectory(tempFilesFolder, true);
            }

            // When the MSI has a log, that log is copied from its original location into the MSI
            // folder as well, and its TempPath follows the copy.
            if (file.HasLog)
            {
                var log = Path.Combine(currentMsiDir, ZlpPathHelper.GetFileNameFromFilePath(file.FoundLogFile.OriginalPath));
                if (ZlpIOHelper.FileExists(log))
                {
                    ZlpIOHelper.DeleteFile(log);
                }
                ZlpIOHelper.CopyFile(file.OriginalLogPath, log,true);
                file.FoundLogFile.TempPath = log;
            }

            // TempPath is set last, so it changes only if every move and copy above completed.
            file.FoundMsiFile.TempPath = newMsiFileLocation;
        }
    }
}
