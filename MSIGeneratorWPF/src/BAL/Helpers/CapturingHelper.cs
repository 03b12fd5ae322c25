using System;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using VALVINEX.Common.Logging;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The snapshot capture's files in the snapshot folder and its start.
    /// </summary>
    public static class CapturingHelper
    {
        private const string Snapshot1 = "snapshot1.mgsn";

        /// <summary>The files a capture leaves in the snapshot folder.</summary>
        public static readonly string[] Files =
        {
            Snapshot1, "snapshot2.mgsn", "snapshot1.sections.xml", "snapshot2.sections.xml", "result.ok", "result.failed"
        };

        /// <summary>
        /// Readies a new capture: the start time, no pending cancel, and the screens that follow
        /// the first snapshot (made when createScreens).
        /// </summary>
        public static void FirstSnapshotPrepareStart(bool createScreens)
        {
            GeneralConfiguration.ProccesStartTime = DateTime.Now;
            SnapshotMaker.ResetEventCancelled.Reset();
            if (createScreens)
            {
                Pools.Create(FormName.InstallationMonitoring);
                Pools.Create(FormName.WaitingForUserAction);
            }
        }

        /// <summary>
        /// Clears an earlier first snapshot from the snapshot folder so a new one can be taken;
        /// false when it can't be removed (a message is shown when showMessage).
        /// </summary>
        public static bool Snap1Existing(bool showMessage)
        {
            var snapshot1 = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, Snapshot1);
            try
            {
                if (ZlpIOHelper.FileExists(snapshot1))
                {
                    ZlpIOHelper.DeleteFile(snapshot1);
                }
                SnapshotFacade.CleanUp(SnapshotConfiguration.SnapShotFolder, 1);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, $"Can't delete existing snapshot: {snapshot1}");
                if (showMessage)
                {
                    MsgBoxWPFWrapper.ShowMessage("MSI Generator", $"Can't delete existing snapshot: {snapshot1}");
                }
                return false;
            }
        }

        /// <summary>
        /// A capture goes on after a restart only with its first snapshot in the snapshot folder.
        /// </summary>
        public static bool CheckSnap1ForSnapshottingRestore()
        {
            var snapshot1 = ZlpPathHelper.Combine(SnapshotConfiguration.SnapShotFolder, Snapshot1);
            return ZlpIOHelper.FileExists(snapshot1) && new ZlpFileInfo(snapshot1).Length > 0;
        }
    }
}
