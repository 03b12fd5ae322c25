using System.IO;
using BusinessLayer;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Configurations.Commands;

namespace MSIGeneratorWPF.Configurations
{
    /// <summary>
    /// The start joins each command of the command line to the operation it names.
    /// </summary>
    public static class CmdCommands
    {
        public static void Join()
        {
            CreateMsiFromExisting.BeforeExecute += LoadCommandLineProfile;
            ShowConfig.OnExecute += () => Pools.Show(FormName.Configuration);
            OpenDiffFile.OnExecute += () =>
            {
                Pools.Create(FormName.SelectMode);
                ((SelectModeWrapper)Pools.GetWrapper(FormName.SelectMode)).EditPackage(GeneralConfiguration.DiffFileLocation ?? GeneralConfiguration.AppvFileLocation);
            };
            AutoSnapShot1.OnExecute += () => SnapshotMaker.MakeSnapshot(SnapshotConfiguration.SnapShotFolder, 1);
            AutoSnapshoting.OnExecute += () => SnapshotMaker.MakeSnapshot(GeneralConfiguration.LastSysTracerSavedSnapshotPath, 1);
            AutoSnapShot2.OnExecute += () =>
            {
                Pools.Show(FormName.WaitingForUserAction);
                ((WaitingForUserActionWrapper)Pools.GetWrapper(FormName.WaitingForUserAction)).CompareCommand.Execute(null);
            };
            AutoCreateMSI.OnExecute += () =>
            {
                if (string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName))
                    MsiMaker.BuildMsi(null, GeneralConfiguration.DiffFileLocation, GeneralConfiguration.MsiFileName);
                else
                    MstMaker.BuildMst(null, GeneralConfiguration.DiffFileLocation, GeneralConfiguration.VendorMsiFileName, GeneralConfiguration.MsiFileName, GeneralConfiguration.LogFileForVendoMsi);
            };
            FullCircleForMsiGenerator.OnExecute += () =>
            {
                Pools.Create(FormName.SelectMode);
                Pools.Create(FormName.WaitingForUserAction);
                Pools.Show(FormName.InstallationMonitoring);
                var monitoring = (InstallationMonitoringWrapper)Pools.GetWrapper(FormName.InstallationMonitoring);
                new SnapshotFacade(monitoring).CreateSnapshot(SnapshotConfiguration.SnapShotFolder, 1, true);
            };
            SysTrace.OnExecute += () => Pools.Show(FormName.InstallationMonitoring);
            AutoMonitoring.OnExecute += () => Pools.Show(FormName.WaitingForUserAction);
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
    }
}
