/*
 * Receives the snapshot process callbacks for the wait-for-user-action step and drives the shared
 * context's state flags through them. It collects install log events sent through the messenger,
 * clears them when a snapshot or compare starts, and scans them for an error once the diff file
 * exists. When snapshot 2 is created, it configures a SnapshotFacade with exclusions and profile
 * options, passing itself as the notifier, and starts the comparison. Cancel, error and
 * diff-created callbacks call CmdCommands.EndFullCircle. On cancel and diff-created, the wizard
 * moves on only when that call returns false.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Snapshots;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.Configurations;
using MSIGeneratorWPF.UI.Wizards.CaptureInstallationModels;
using MSIGeneratorWPF.UI.Windows;
using MSIGeneratorWPF.Utils;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MSIGeneratorWPF.UI.Wizards.CaptureSupport;
using VALVINEX.Common.Logging;
using ZetaLongPaths;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;

namespace MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction
{
    public class WaitSnapshotWrapper : BasicWrapper, INotifySnapshotProcess
    {
        private WaitingForUserActionModel model;
        private IContextWaitForUserActionWrapper context;
        /// <summary>
        /// A BindingList held through its Collection base type; the messenger fills it, and
        /// DiffFileCreated reads it.
        /// </summary>
        private readonly Collection<InstallationMonitoringLogEvent> installLog;

        public WaitSnapshotWrapper(WaitingForUserActionModel model, IContextWaitForUserActionWrapper context)
        {
            this.model = model;
            this.context = context;

            installLog = new BindingList<InstallationMonitoringLogEvent>();
            // This instance is the registered recipient: every InstallationMonitoringLogEvent sent
            // through the default messenger is appended to the list.
            Messenger.Default.Register<InstallationMonitoringLogEvent>(this, this.installLog.Add);
        }

        public IContextWaitForUserActionWrapper Context => context;

        public void CompareStarted()
        {
            // Reads whichever worker is in Pools at the time, so the overload that takes a worker
            // must store it before calling this one.
            IsEnabled = !Pools.BackgroundWorker.IsBusy;
            installLog.Clear();
        }

        public void CompareStarted(BackgroundWorker compareWorker)
        {
            Pools.BackgroundWorker = compareWorker;
            CompareStarted();
        }

        /// <summary>
        /// Only the first error event counts: its Step becomes the error text, and the process and
        /// snapshot flags are cleared. Example: events Info, Error(step A), Error(step B) give
        /// ErrorText A.
        /// </summary>
        public void DiffFileCreated(string diffFilePath)
        {

            OnPropertyChanged("SecondProgressBarText");
            GeneralConfiguration.DiffFileLocation = diffFilePath;
            Context.HasError = false;
            foreach (var message in installLog)
            {
                if (message.Type == BasicLogEvent.LogType.Error)
                {
                    Context.HasError = true;
                    Context.ErrorText = message.Step;
                    Context.IsProcessStarted = false;
                    Context.IsSnapShotComplited = false;
                    break;
                }
            }
            // The compare is marked complete even when an error was found.
            Context.IsCompareComplited = true;
            // the command line's full capture (-a4) ends with its build instead of the editor
            if (!CmdCommands.EndFullCircle(!Context.HasError))
            {
                // When the command-line cycle does not take over, a clean compare moves the wizard
                // on, and an error goes to the context's error handler.
                if (!Context.HasError)
                {
                    Context.GoNext();
                }
                else
                {
                    this.Context.HandleSnapshottingError();
                }
            }
            // Files named after DefaultDocuGeneratorFile with any extension are moved from the
            // snapshot folder to the diff file's folder and renamed to the package name, keeping
            // their extensions. Example: with package App, a file with extension .html becomes
            // App.html there. A failed move is logged, and the remaining files are still tried.
            if (GeneralConfiguration.StartICMCreator)
            {
                var files = ZlpIOHelper.GetFiles(SnapshotConfiguration.SnapShotFolder, GeneralConfiguration.DefaultDocuGeneratorFile + ".*");

                foreach (var file in files)
                {
                    try
                    {
                        var targetFile = ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation) + @"\" + GeneralConfiguration.PackageName + ZlpPathHelper.GetExtension(file.FullName);
                        ZlpIOHelper.MoveFile(file.FullName,targetFile);
                        
                    }
                    catch (Exception ex)
                    {
                        VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.Error, ex, "Couldn't move file." + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The waiting form is hidden only when it is registered and is an
        /// InstallAndConfigureWindow. The select-mode form is shown unless the command-line cycle
        /// ends here.
        /// </summary>
        public void ProcessCanceled()
        {
            CaptureInstallationRestartHelper.RemoveRunOnceKey();
            if (Pools.Forms.ContainsKey(FormName.WaitingForUserAction))
            {
                if (Pools.Forms[FormName.WaitingForUserAction] is InstallAndConfigureWindow form)
                {
                    form.Hide();
                }
            }
            if (!CmdCommands.EndFullCircle(false))
            {
                Pools.Show(FormName.SelectMode);
            }
        }

        /// <summary>
        /// Unlike cancel, this ignores the result of EndFullCircle, so the context's error handler
        /// runs in every case.
        /// </summary>
        public void ProcessError(Exception error)
        {
            CaptureInstallationRestartHelper.RemoveRunOnceKey();
            VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.Error, error, "Snapshot process failed." + error.Message);
            Context.HasError = true;
            Context.ErrorText = error.Message;
            Context.IsProcessStarted = false;
            Context.IsSnapShotComplited = false;
            this.Context.HandleSnapshottingError();
            CmdCommands.EndFullCircle(false);
        }

        /// <summary>
        /// Runs after each snapshot. Only snapshot 2 removes the run-once key and starts the
        /// comparison.
        /// </summary>
        public void SnapshotCreated(int snapshotId)
        {
            Context.IsSnapShotComplited = true;
            Context.SetExclusions();
            if (snapshotId == 2)
            {
                CaptureInstallationRestartHelper.RemoveRunOnceKey();

                var snapshotPacker = new SnapshotFacade(this);
                snapshotPacker.SetExclusionList(context.ExclusionList);
                snapshotPacker.SetAppSettingsOptions(ConfigurationUtils.CreateAppSettingsOptions(ProfileConfiguration.CurrentProfile));
                snapshotPacker.SetShortcutExclusionOptions(ConfigurationUtils.CreateShortcutExclusionOptions(ProfileConfiguration.CurrentProfile));
                // A diff path is built only when none is set yet and a package name exists:
                // PackageFolder\Name\Name.mgp. Example: folder C:\Pkgs and name App give
                // C:\Pkgs\App\App.mgp. When the select-mode wrapper is present, the name first
                // goes through Helper.DefaultNotExistingName for that folder.
                if (string.IsNullOrEmpty(GeneralConfiguration.DiffFileLocation) && !string.IsNullOrEmpty(GeneralConfiguration.PackageName))
                {
                    if (Pools.GetWrapper(FormName.SelectMode) is SelectModeWrapper)
                    {
                        GeneralConfiguration.PackageName = Helper.DefaultNotExistingName(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName, null);
                    }
                    GeneralConfiguration.DiffFileLocation = ZlpPathHelper.Combine(GeneralConfiguration.PackageFolder, GeneralConfiguration.PackageName, GeneralConfiguration.PackageName + ".mgp");
                }

                // The comparison also gets a .cme file named after the machine, in the standard
                // exclusion folder. Example: machine PC01 gives PC01.cme.
                var cmeFile = ZlpPathHelper.Combine(GeneralConfiguration.StandardExclusionFilesFolder,
                                                    Environment.MachineName + ".cme");
                snapshotPacker.CompareSnapshots(SnapshotConfiguration.SnapShotFolder, GeneralConfiguration.DiffFileLocation, cmeFile, null, null);
            }
        }

        public void SnapshotStarted(int snapshotId)
        {
            IsEnabled = !Pools.BackgroundWorker.IsBusy;
            installLog.Clear();
        }

        /// <summary>
        /// The worker is stored before the other overload reads its busy state.
        /// </summary>
        public void SnapshotStarted(int snapshotId, BackgroundWorker snapshotWorker)
        {
            Pools.BackgroundWorker = snapshotWorker;
            SnapshotStarted(snapshotId);

            if (!(Pools.GetWrapper(FormName.InstallationMonitoring) is InstallationMonitoringWrapper installMonitoringWrapper))
            {
                return;
            }
            // When no time is shown yet, the time elapsed since ProccesStartTime is written as
            // hh:mm:ss. Example: 1 h 5 min 9 s gives "01:05:09". Whole days are not included.
            if (installMonitoringWrapper.ProcessTime == null)
            {
                var timeSpan = DateTime.Now - GeneralConfiguration.ProccesStartTime;
                installMonitoringWrapper.ProcessTime = String.Format("{0}:{1}:{2}", timeSpan.Hours.ToString("D2"), timeSpan.Minutes.ToString("D2"), timeSpan.Seconds.ToString("D2"));
            }
            // The shown time is padded to three parts when it has two, and then subtracted from
            // now, so ProccesStartTime matches the elapsed time on display. Example: "05:30"
            // becomes 00:05:30, and the start time becomes now minus 5 min 30 s. A part that is
            // not an integer makes int.Parse throw.
            var hoursMinutesSeconds = installMonitoringWrapper.ProcessTime.Split(':').ToList();
            if (hoursMinutesSeconds.Count() == 2)
            {
                hoursMinutesSeconds.Insert(0, "00");
            }
            var lastProcesStart = DateTime.Now;
            lastProcesStart = lastProcesStart.AddHours(-int.Parse(hoursMinutesSeconds[0]));
            lastProcesStart = lastProcesStart.AddMinutes(-int.Parse(hoursMinutesSeconds[1]));
            GeneralConfiguration.ProccesStartTime = lastProcesStart.AddSeconds(-int.Parse(hoursMinutesSeconds[2]));

            model.UpdateProperiesAsyns();
        }
    }
}
