/*
 * Builds an MSI transform (.mst) from a vendor MSI, a diff file, an optional install log and a
 * property list. The five-argument BuildMst keeps its arguments in static fields and runs the
 * parse, diff-parse, fill and persist steps on a BackgroundWorker held in Pools.BackgroundWorker.
 * It checks for cancellation between steps and clears the package context's running flag when
 * done. The six-argument overload fills the global configuration itself, reads the MSI's summary
 * info and properties, then runs the same steps synchronously and rethrows failures after logging
 * them. Both report errors through Messenger as CreateMsiLogEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Media;
using GalaSoft.MvvmLight.Messaging;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using MSILayer;

namespace MSIGeneratorWPF.BAL.DataModels
{
    public class MstMaker
    {
        #region Fields

        /// <summary>
        /// These fields are static so the worker's DoWork and completion handlers can read them.
        /// Each background BuildMst call replaces all of them.
        /// </summary>
        private static string logFileToParse;
        private static string originalMsiPath;
        private static Dictionary<string, string> properties;
        private static string resultMstPath;
        private static CreatePackageContext createPackageContext;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Returns as soon as the worker starts, and the transform is written on the worker thread.
        /// The diff location is read from GeneralConfiguration, so it must already be set. Errors
        /// while starting are logged and swallowed, while errors during the build are reported from
        /// DoWork.
        /// </summary>
        public static void BuildMst(string origMsiPath, string mstFilePath, string logToParse, Dictionary<string, string> propList, CreatePackageContext context)
        {
            logFileToParse = logToParse;

            try
            {
                originalMsiPath = origMsiPath;
                resultMstPath = mstFilePath;
                properties = propList;
                createPackageContext = context;

                // A new worker replaces whatever Pools.BackgroundWorker held, so a cancel request
                // made through Pools reaches this build. Handlers are attached before
                // RunWorkerAsync so no event is missed.
                Pools.BackgroundWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
                Pools.BackgroundWorker.DoWork += BackgroundWorkerBuildMstDoWork;
                Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerBuildMstRunWorkerCompleted;
                Pools.BackgroundWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Messenger.Default.Send(new BusinessLayer.Common.Events.CreateMsiLogEvent(BusinessLayer.Common.Events.BasicLogEvent.LogType.Exception, ex.Message));
                VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.EXCEPTION, ex, ex.Message);
            }
        }

        /// <summary>
        /// Every input is written into the static GeneralConfiguration first, because the profile,
        /// TargetConfig and TablesManager steps below read it from there. A non-empty profilePath
        /// is split into the profiles folder and the profile name without its extension.
        /// </summary>
        public static void BuildMst(string profilePath, string diffFileLocation, string msiFileName, string mstFileName, string logToParse = null, Dictionary<string, string> propList = null)
        {
            try
            {
                BusinessLayer.Configurations.GeneralConfiguration.IsSilenceMode = true;
                BusinessLayer.Configurations.GeneralConfiguration.PackageType = BusinessLayer.PackageType.Msi;

                if (!string.IsNullOrEmpty(profilePath))
                {
                    BusinessLayer.Configurations.GeneralConfiguration.ProfilesFolder = ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(profilePath);
                    BusinessLayer.Configurations.GeneralConfiguration.DefaultProfileName = BusinessLayer.Utils.FileSystemHelper.GetFileNameWithoutExtension(profilePath);
                }

                BusinessLayer.Configurations.GeneralConfiguration.DiffFileLocation = diffFileLocation;
                BusinessLayer.Configurations.GeneralConfiguration.VendorMsiFileName = msiFileName;
                BusinessLayer.Configurations.GeneralConfiguration.MsiFileName = mstFileName;

                // The vendor MSI is opened only to copy its summary info into the configuration. A
                // null facade or any MSI error other than MSIERROR_NONE throws and ends the build.
                using (MSILayer.Facade vendorMsiFacade = MSILayer.Facade.CreateFacade(msiFileName, true))
                {
                    if (vendorMsiFacade == null)
                    {
                        throw new Exception(string.Format(BusinessLayer.Common.Messaging.Messages.GetText("FAILED_OPEN_MSI"), msiFileName));
                    }

                    MSILayer.SummaryInfo summaryInfo;
                    if (vendorMsiFacade.GetSummaryInfo(out summaryInfo) != VALVINEX.Common.MsiDllWrapper.MSIERROR.MSIERROR_NONE)
                    {
                        throw new Exception("Couldn't read summary info from Vendor MSI");

                    }

                    BusinessLayer.Configurations.GeneralConfiguration.ActualSummaryInfo = summaryInfo;
                    vendorMsiFacade.Dispose();
                }

                BusinessLayer.Configurations.ProfileConfiguration.SetCurrentPropfile(new BusinessLayer.Configurations.ProfileConfiguration(BusinessLayer.Configurations.GeneralConfiguration.DefaultProfileName));
                BusinessLayer.TargetConfig.Load(BusinessLayer.Configurations.GeneralConfiguration.DiffFileLocation);

                // The MSI and log are described as found files already copied, with TempPath equal
                // to OriginalPath. LoadProperties runs on them, and the features it lists as
                // disabled are stored before the tables are parsed.
                MonitoringFile monitoringFile = new MonitoringFile();

                BusinessLayer.Utils.FileSystemMonitor.FoundFile foundFileMsi = new BusinessLayer.Utils.FileSystemMonitor.FoundFile()
                    {
                        IsMsi = true, 
                        IsCopied = true, 
                        OriginalPath = msiFileName,
                        TempPath = msiFileName
                    };

                BusinessLayer.Utils.FileSystemMonitor.FoundFile foundFileLog = new BusinessLayer.Utils.FileSystemMonitor.FoundFile()
                    {
                        IsMsi = false,
                        IsCopied = true,
                        OriginalPath = logToParse,
                        TempPath = logToParse
                    };

                monitoringFile.FoundMsiFile = foundFileMsi;
                monitoringFile.FoundLogFile = foundFileLog;

                monitoringFile.LoadProperties(true);

                BusinessLayer.Configurations.GeneralConfiguration.Temp.DisabledFeatures = new HashSet<string>(monitoringFile.DisabledFeatures);

                BusinessLayer.Tables.TablesManager tablesManager = new BusinessLayer.Tables.TablesManager();
                // The steps run in the same order as the background path: vendor MSI tables, then
                // the diff, then Fill with propList, then PersistMst writing mstFileName against
                // msiFileName. The null worker arguments mean no progress reporting or
                // cancellation.
                tablesManager.ParseMsi(msiFileName, null, null, logToParse);

                tablesManager.Parse(diffFileLocation, null, null);
                tablesManager.Fill(null, propList);
                tablesManager.PersistMst(msiFileName, mstFileName, null);
            }
            catch (Exception ex)
            {
                Messenger.Default.Send(new BusinessLayer.Common.Events.CreateMsiLogEvent(BusinessLayer.Common.Events.BasicLogEvent.LogType.Exception, ex.Message));
                VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.EXCEPTION, ex, ex.Message);
                // Unlike the background path, failures are rethrown after logging, so the caller
                // sees them.
                throw;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs on the worker thread. Cancellation is checked only after each of the four steps, so
        /// a cancel request takes effect once the current step returns, and e.Cancel marks the run
        /// as cancelled. Exceptions are caught here, so the completion handler receives no error in
        /// its arguments.
        /// </summary>
        private static void BackgroundWorkerBuildMstDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                BusinessLayer.TargetConfig.Load(BusinessLayer.Configurations.GeneralConfiguration.DiffFileLocation);

                BusinessLayer.Tables.TablesManager tablesManager = new BusinessLayer.Tables.TablesManager();
                tablesManager.ParseMsi(originalMsiPath, null, Pools.BackgroundWorker, logFileToParse);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                tablesManager.Parse(BusinessLayer.Configurations.GeneralConfiguration.DiffFileLocation, null, Pools.BackgroundWorker);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                tablesManager.Fill(Pools.BackgroundWorker, properties);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                tablesManager.PersistMst(originalMsiPath, resultMstPath, Pools.BackgroundWorker);
                if (Pools.BackgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                }
            }
            catch (BusinessLayer.Tables.Exceptions.MsiColumnNotFoundException ex)
            {
                // A missing column is reported with the MSI path and table name but is not written
                // to the log file.
                Messenger.Default.Send(new BusinessLayer.Common.Events.CreateMsiLogEvent(BusinessLayer.Common.Events.BasicLogEvent.LogType.Exception, string.Format(BusinessLayer.Common.Messaging.Messages.GetText("COLUMN_NOT_FOUND_IN_MSI"), ex.MsiPath, ex.Table)));
            }
            catch (Exception ex)
            {
                VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.EXCEPTION, ex, ex.Message);
                Messenger.Default.Send(new BusinessLayer.Common.Events.CreateMsiLogEvent(BusinessLayer.Common.Events.BasicLogEvent.LogType.Exception, ex.Message));
            }
        }

        /// <summary>
        /// Runs after a finished, cancelled or failed build alike, clearing the context's running
        /// flag and the diff's changed flag.
        /// </summary>
        private static void BackgroundWorkerBuildMstRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            createPackageContext.CreatePackageIsRunning = false;
            BusinessLayer.DiffModel.DiffFile.IsChanged = false;
            SoundPlayer sound = new SoundPlayer();
            sound.Play();
        }

        #endregion
    }
}
