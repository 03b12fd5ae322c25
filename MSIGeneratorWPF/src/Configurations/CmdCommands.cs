using System;
using System.ComponentModel;
using System.IO;
using BusinessLayer;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Configurations.Commands;
using MSIGeneratorWPF.Utils;
using VALVINEX.Common.Logging;
using VALVINEX.Common.Utils.IntegrityCheckSupport;
using ZetaLongPaths;

namespace MSIGeneratorWPF.Configurations
{
    /// <summary>
    /// The start joins each command of the command line to the operation it names. The auto
    /// modes end with the one marker (result.ok or result.failed) in the folder whose markers
    /// CmdArgs cleared, then the program ends (Ended).
    /// </summary>
    public static class CmdCommands
    {
        private static bool fullCircle;

        /// <summary>Raised when an auto mode has written its marker: the program ends (the start ends it).</summary>
        public static event Action Ended;

        public static void Join()
        {
            CreateMsiFromExisting.BeforeExecute += LoadCommandLineProfile;
            ShowConfig.OnExecute += () => Pools.Show(FormName.Configuration);
            OpenDiffFile.OnExecute += () =>
            {
                Pools.Create(FormName.SelectMode);
                ((SelectModeWrapper)Pools.GetWrapper(FormName.SelectMode)).EditPackage(GeneralConfiguration.DiffFileLocation ?? GeneralConfiguration.AppvFileLocation);
            };
            AutoSnapShot1.OnExecute += () => Capture(SnapshotConfiguration.SnapShotFolder,
                (facade, capture) => facade.CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 1, false));
            // "-snapshot": the start screen's Create snapshot, a stored-code section of the integrity check (GeneratorLaunchTargets.CreateSnapshot)
            AutoSnapshoting.OnExecute += () => End(SnapshotConfiguration.SnapShotFolder, Gated(() => new SelectModeWrapper().CreateSnapshotCommand.Execute(null)));
            // "-a2": snapshot 2 of the folder, compared with its snapshot 1 into the diff (markers beside the diff)
            AutoSnapShot2.OnExecute += () => Capture(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), (facade, capture) =>
            {
                facade.CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 2, false);
                if (!capture.Failed)
                {
                    facade.CompareSnapshots(SnapshotConfiguration.SnapShotFolder, GeneralConfiguration.DiffFileLocation, MachineExclusionFile, null, null, false);
                }
            });
            AutoCreateMSI.OnExecute += () => End(SnapshotConfiguration.SnapShotFolder, Build());
            FullCircleForMsiGenerator.OnExecute += () =>
            {
                fullCircle = true;
                Pools.Create(FormName.SelectMode);
                Pools.Create(FormName.WaitingForUserAction);
                Pools.Show(FormName.InstallationMonitoring);
                var monitoring = (InstallationMonitoringWrapper)Pools.GetWrapper(FormName.InstallationMonitoring);
                new SnapshotFacade(monitoring).CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 1, true);
            };
            // "-std": the two saved snapshots compared into the diff (SysTracer mode)
            SysTrace.OnExecute += () => Capture(SnapshotConfiguration.SnapShotFolder, (facade, capture) =>
                facade.CompareSnapshots(SnapshotConfiguration.SySTracerSnapShotFolder1, GeneralConfiguration.DiffFileLocation, string.Empty,
                    SnapshotConfiguration.SySTracerSnapShotFolder2, GeneralConfiguration.DiffFileLocation, false));
            AutoMonitoring.OnExecute += () => Pools.Show(FormName.WaitingForUserAction);
        }

        /// <summary>
        /// The end of "-a4"'s full capture (its compare done when captured, else failed): the build
        /// RezultType names, its marker and the program's end instead of the project editor; false
        /// where no such mode runs.
        /// </summary>
        public static bool EndFullCircle(bool captured)
        {
            if (!fullCircle)
            {
                return false;
            }
            fullCircle = false;
            if (string.IsNullOrEmpty(GeneralConfiguration.MsiFileName))
            {
                // the package beside its diff (-a4 names none)
                GeneralConfiguration.MsiFileName = ZlpPathHelper.ChangeExtension(GeneralConfiguration.DiffFileLocation, ".msi");
            }
            End(SnapshotConfiguration.SnapShotFolder, captured && Build());
            return true;
        }

        /// <summary>
        /// "-p diff msi [profile]": the profile file given becomes the current profile; the
        /// diff's target folders are read (as MsiMaker does before a build).
        /// </summary>
        private static void LoadCommandLineProfile()
        {
            if (!string.IsNullOrEmpty(CmdArgs.profileName))
            {
                ProfileConfiguration.SetCurrentPropfile(new ProfileConfiguration(Path.GetFileNameWithoutExtension(CmdArgs.profileName)));
            }
            TargetConfig.Load(GeneralConfiguration.DiffFileLocation);
        }

        /// <summary>
        /// The MSI or MST (a vendor MSI given) build of RezultType: a stored-code section of the
        /// integrity check (GeneratorLaunchTargets.BuildMsiMst), as SelectModeWrapper gates its jobs.
        /// </summary>
        private static bool Build()
        {
            return Gated(() => IntegrityCheckerLauncher.InvokeGeneratorStoredCode(GeneratorLaunchTargets.BuildMsiMst, typeof(CmdCommands),
                new object[] { GeneralConfiguration.RezultType, GeneralConfiguration.DiffFileLocation, GeneralConfiguration.VendorMsiFileName, GeneralConfiguration.MsiFileName, GeneralConfiguration.LogFileForVendoMsi }));
        }

        /// <summary>Runs a job the integrity check gates; false where the check stops it or the job fails (logged).</summary>
        private static bool Gated(Action job)
        {
            try
            {
                job();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
                return false;
            }
        }

        /// <summary>The machine's own exclusion file, as the capture's compare takes it.</summary>
        private static string MachineExclusionFile
        {
            get { return ZlpPathHelper.Combine(GeneralConfiguration.StandardExclusionFilesFolder, Environment.MachineName + ".cme"); }
        }

        /// <summary>
        /// Runs the capture steps on the capture (the command line's exclusions and the current
        /// profile's options), then ends with the marker of how they went.
        /// </summary>
        private static void Capture(string markerFolder, Action<SnapshotFacade, CaptureOutcome> steps)
        {
            var capture = new CaptureOutcome();
            var facade = new SnapshotFacade(capture);
            if (GeneralConfiguration.ExclusionList != null)
            {
                facade.SetExclusionList(new ExclusionList(GeneralConfiguration.ExclusionList));
            }
            facade.SetAppSettingsOptions(ConfigurationUtils.CreateAppSettingsOptions(ProfileConfiguration.CurrentProfile));
            facade.SetShortcutExclusionOptions(ConfigurationUtils.CreateShortcutExclusionOptions(ProfileConfiguration.CurrentProfile));
            steps(facade, capture);
            End(markerFolder, !capture.Failed);
        }

        /// <summary>Writes the one marker of how the mode ended into the folder, then ends the program.</summary>
        private static void End(string markerFolder, bool succeeded)
        {
            ZlpIOHelper.CreateDirectory(markerFolder);
            new ZlpFileInfo(ZlpPathHelper.Combine(markerFolder, succeeded ? "result.ok" : "result.failed")).Touch();
            Logger.Log(LogLevel.INFO, "Command line mode ended: " + (succeeded ? "result.ok" : "result.failed") + " in " + markerFolder);
            Ended?.Invoke();
        }

        /// <summary>How the command line's capture went (a failed or cancelled step).</summary>
        private class CaptureOutcome : INotifySnapshotProcess
        {
            public bool Failed { get; private set; }

            public void SnapshotStarted(int snapshotId) { }
            public void SnapshotStarted(int snapshotId, BackgroundWorker snapshotWorker) { }
            public void SnapshotCreated(int snapshotId) { }
            public void CompareStarted() { }
            public void CompareStarted(BackgroundWorker compareWorker) { }
            public void DiffFileCreated(string diffFilePath) { }
            public void ProcessCanceled() { Failed = true; }
            public void ProcessError(Exception error) { Failed = true; }
        }
    }
}
