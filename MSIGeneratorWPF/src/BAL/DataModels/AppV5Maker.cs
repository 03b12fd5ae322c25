/*
 * Starts an AppV package build on a background thread and reports its progress to the log view.
 * BuildAppV5 copies its arguments into static fields, then starts a BackgroundWorker held in
 * Pools.BackgroundWorker. The DoWork handler reads those fields and runs MgpToLibVConverter. While
 * the converter runs, its progress events are forwarded as CreateMsiLogEvent messages through the
 * MvvmLight Messenger. When the worker finishes, the completion handler clears the running flag on
 * the package context and the global DiffFile.IsChanged flag.
 */
using System;
using System.ComponentModel;
using System.Media;

using BusinessLayer.Common.BaseConverter;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.DiffModel;

using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;

using VALVINEX.Common.Logging;

namespace MSIGeneratorWPF.BAL.DataModels
{
    public class AppV5Maker
    {

        /// <summary>
        /// These static fields carry BuildAppV5's arguments to the DoWork handler, which is started
        /// without an argument; each call overwrites them.
        /// </summary>
        static DiffFile diffFileModel;
        static string resultPath;
        static CreatePackageContext createPackageContext;

        /// <summary>
        /// Returns as soon as the worker is started; the outcome is reported only through log
        /// messages and the completion handler.
        /// </summary>
        public static void BuildAppV5(DiffFile diffFileModel, string resultPath, CreatePackageContext context)
        {
            try
            {
                AppV5Maker.resultPath = resultPath;
                AppV5Maker.diffFileModel = diffFileModel;
                createPackageContext = context;
                Pools.BackgroundWorker = new BackgroundWorker()
                {
                    WorkerSupportsCancellation = true
                };
                // Both handlers are attached before RunWorkerAsync, so the completion event cannot
                // be raised before someone is listening for it.
                Pools.BackgroundWorker.DoWork += new DoWorkEventHandler(BuildAppV5LibV);
                Pools.BackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorkerBuildAppv5RunWorkerCompleted);
                Pools.BackgroundWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // A failure while setting up the worker is shown in the log view and written to
                // the logger; in that case the completion handler does not run.
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(ex.Message), "", null));
                Logger.Log(LogLevel.WARN, ex, ex.Message);
            }
        }
        /// <summary>
        /// Runs on the worker thread. Exceptions are caught here, so a conversion failure reaches
        /// the completion handler as a normal completion rather than through e.Error.
        /// </summary>
        private static void BuildAppV5LibV(object sender, DoWorkEventArgs e)
        {
            try
            {
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new BusinessLayer.Common.Events.CreateMsiLogEvent(BasicLogEvent.LogType.Info, string.Format("AppV packaging starting"), "", null));
                var converter = new AppV5Builder.MgpToLibVConverter(diffFileModel, resultPath);
                converter.ConversionProgressChanged += MgpToAppVConverterOnConversionProgressChanged;
                // ConvertPackage is synchronous, and progress messages arrive through the attached
                // handler during this call.
                var conversionResult = converter.ConvertPackage();
                converter.ConversionProgressChanged -= MgpToAppVConverterOnConversionProgressChanged;
                // Any result other than ConversionResults.Success gets the same generic error
                // text.
                if (conversionResult == ConversionResults.Success)
                {
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Info, string.Format(Messages.GetText("OperationSuccessfully")), "", null));
                }
                else
                {
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, "Some error occurred during creating AppV. Please send log to support.", "", null));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.WARN, ex, ex.Message);
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, ex.Message, "", null));
            }
        }

        /// <summary>
        /// Raised after BuildAppV5LibV returns, whether or not the conversion succeeded, through
        /// the synchronization context that RunWorkerAsync captured.
        /// </summary>
        private static void BackgroundWorkerBuildAppv5RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            createPackageContext.CreatePackageIsRunning = false;
            DiffFile.IsChanged = false;
            var sound = new SoundPlayer();
            sound.Play();
        }
       
        /// <summary>
        /// Maps converter progress to log levels. WarningMessage becomes Warn, while
        /// InformationMessage and every other type become Info; in each case the step text is the
        /// message.
        /// </summary>
        static void MgpToAppVConverterOnConversionProgressChanged(object sender, ConversionProgressEventArgs conversionProgressEventArgs)
        {
            switch (conversionProgressEventArgs.MessageType)
            {
                case ProgressMessageType.InformationMessage:
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new BusinessLayer.Common.Events.CreateMsiLogEvent(BasicLogEvent.LogType.Info, conversionProgressEventArgs.ConversionStep, "", null));
                    break;
                case ProgressMessageType.WarningMessage:
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new BusinessLayer.Common.Events.CreateMsiLogEvent(BasicLogEvent.LogType.Warn, conversionProgressEventArgs.ConversionStep, "", null));
                    break;
                default:
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new BusinessLayer.Common.Events.CreateMsiLogEvent(BasicLogEvent.LogType.Info, conversionProgressEventArgs.ConversionStep, "", null));
                    break;
            }
        }
    }
}
