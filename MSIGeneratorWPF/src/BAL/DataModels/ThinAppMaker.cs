/*
 * Builds a ThinApp package from a diff-file project on the shared background worker. BuildThinApp
 * copies its inputs into fields of the single lazy instance, deletes the old ThinApp project
 * folder, requires a selected entry point and then starts the worker. The worker converts the
 * project into ThinApp project data and hands it to a director using the 5.1 builder. The
 * director's status events are translated into log events. The static completion handler clears
 * the running flags and reports any exception the worker threw.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using BusinessLayer;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.ThinAppDiffParser;
using GalaSoft.MvvmLight.Messaging;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using VALVINEX.Common.Logging;
using VALVINEX.Common.ThinAppBuilder.Project;
using VALVINEX.Common.ThinAppBuilder.BuilderByVersion;
using VALVINEX.Common.ThinAppBuilder.Common;
using VALVINEX.Common.ThinAppBuilder.Core;
using VALVINEX.Common.ThinAppBuilder.Exceptions;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.DataModels
{
    public sealed class ThinAppMaker
    {
        #region Constructor
 
        public static ThinAppMaker GetInstance
        {
            // Lazy<T> creates the instance on first access; the constructor takes no state, so all
            // build state comes from BuildThinApp.
            get { return instance.Value; }
        }

        private static readonly Lazy<ThinAppMaker> instance =
            new Lazy<ThinAppMaker>(()=>new ThinAppMaker());

        #endregion

        #region Methods

        public void BuildThinApp( DiffFile project, string diffFilePathString, bool isNativeBuild, BuildMsiParams msiParams, CreatePackageContext context)
        {
            _isNativeBuild = isNativeBuild;
            _msiParams = msiParams;
            createPackageContext = context;
            
            try
            {
                _diffFilePath = diffFilePathString;
                _thinAppProjectPath = GeneralConfiguration.ThinAppProjectFolderPath;
                _generatorProjectPath = Path.GetDirectoryName(_diffFilePath);
                _project = project;

                // The target folder is removed before each build, so leftovers from a previous
                // project cannot mix into the new one.
                if (Directory.Exists(_thinAppProjectPath))
                {
                    ZlpIOHelper.DeleteDirectory(_thinAppProjectPath, true);
                }

                // At least one entry point must be selected; otherwise the exception is caught
                // below and the build never starts.
                if (!_project.ThinAppParams.EntryPointList.Any(u=>u.IsSelectedEntryPoint))
                {
                    throw new Exception("Entry point was not set");
                }

                Pools.BackgroundWorker = new BackgroundWorker {WorkerSupportsCancellation = true};
                Pools.BackgroundWorker.DoWork += BackgroundWorkerOnDoWork;
                Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerOnRunWorkerCompleted;                
                Pools.BackgroundWorker.RunWorkerAsync();
            }
            catch (Exception e)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(
                     BasicLogEvent.LogType.Error,
                    e.Message));
                Logger.Log(LogLevel.Error, e, e.Message);
                // A setup failure resets the same flags as the completion handler, because no
                // worker will run to reset them.
                createPackageContext.CreatePackageIsRunning = false;
                BusinessLayer.DiffModel.DiffFile.IsChanged = false;
            }
        }

        #region Private Methods

        private static void BackgroundWorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
        {
            createPackageContext.CreatePackageIsRunning = false;
            DiffFile.IsChanged = false;

            // An exception thrown in the worker's DoWork handler reaches this handler through
            // Error and is logged here.
            if (runWorkerCompletedEventArgs.Error != null)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(
                     BasicLogEvent.LogType.Error,
                    $"Failed to build package. {runWorkerCompletedEventArgs.Error.Message}"));
            }
        }

        private void BackgroundWorkerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            ThinAppProjectData thinAppProjectData = new DiffThinAppParser()
                .ParseProject(_project, _msiParams);

            ThinAppDirector thinAppDirector = new ThinAppDirector();
            // The builder type is fixed to ThinAppBuilder51.
            thinAppDirector
                .SetBuilder<ThinAppBuilder51>();

            thinAppDirector.StatusEvent += DirectorOnStatusEvent;

            thinAppDirector.BuildThinApp(thinAppProjectData, new ThinAppBuilderOptions
            {
                MsiGeneratorProjectName = Path.GetFileNameWithoutExtension(_diffFilePath),
                MsiGeneratorProjectPath = _generatorProjectPath,
                ThinAppBuilderExePath = GeneralConfiguration.IsUseStandartThinAppPath ?
                    Path.Combine(GeneralConfiguration.StandartThinAppFolderPath, GeneralConfiguration.ThinAppExeFileName) :
                    Path.Combine(GeneralConfiguration.SelectedThinAppFolderPath, GeneralConfiguration.ThinAppExeFileName),
                ThinAppProjectPath = _thinAppProjectPath,
                IsNativeBuild = _isNativeBuild
            }, Pools.BackgroundWorker);
        }

        /// <summary>
        /// Turns a director status into one log event. Exception text takes precedence, and the
        /// plain message is used only when there is no exception. Success is logged as Info, Fail
        /// as Error, and any other status as Warning.
        /// </summary>
        private void DirectorOnStatusEvent(BuildStatus status, CommonThinAppExeption exception,
            string message)
        {
            StringBuilder logMessage = new StringBuilder(255);

            if (exception != null)
            {
                ExecutableThinAppException resourceNotFoundException = exception as ExecutableThinAppException;
                if (resourceNotFoundException != null)
                {
                    // For this exception type the translated text is a format string, and
                    // FolderPath fills its first placeholder.
                    string exceptionMessage = string.Format(Messages.GetText(exception.TranslationId),
                        resourceNotFoundException.FolderPath);
                    logMessage.Append(exceptionMessage);
                }
                else
                {
                    logMessage.Append(Messages.GetText(exception.TranslationId));
                }

                if (exception.InnerException != null)
                {
                    // The inner message is appended directly after the translated text, with no
                    // separator.
                    logMessage.Append(exception.InnerException.Message);
                }
            }
            else if (!string.IsNullOrWhiteSpace(message))
            {
                logMessage.Append(message);
            }

            switch (status)
            {
                case BuildStatus.Success:
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Info, logMessage.ToString()));
                    break;
                case BuildStatus.Fail:
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, logMessage.ToString()));
                    break;
                default:
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Warning, logMessage.ToString()));
                    break;
            }
        }
        #endregion Private Methods
        #endregion Methods

        #region Fields
        private string _diffFilePath;
        private string _thinAppProjectPath;
        private DiffFile _project;
        private string _generatorProjectPath;
        private BuildMsiParams _msiParams;
        private bool _isNativeBuild;
        /// <summary>
        /// Static so that the static completion handler can reach it; each BuildThinApp call
        /// replaces it.
        /// </summary>
        private static CreatePackageContext createPackageContext;
        #endregion Fields
    }
}
