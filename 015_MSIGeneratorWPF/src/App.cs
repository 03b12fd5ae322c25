using System;
using System.IO;
using System.Windows;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.Configurations;
using MSIGeneratorWPF.Configurations.Commands;
using MSIGeneratorWPF.Licensing;
using VALVINEX.Common.Logging;
using VALVINEX.Common.UI.LicenseCheck;
using VALVINEX.Common.Utils.LicenseChecking;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// The start: configuration, licence, then the command line's mode or the start screen.
    /// </summary>
    public class App : Application
    {
        private readonly string[] args;

        public App(string[] args)
        {
            this.args = args;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            new App(args).Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            GalaSoft.MvvmLight.Threading.DispatcherHelper.Initialize();
            foreach (var dictionary in new[] { "UI/Shared/ThemeResources-Common.xaml", "UI/Shared/Resources.xaml" })
            {
                Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/MSIGeneratorWPF;component/" + dictionary, UriKind.Relative) });
            }

            // Configuration: the static loads of 003 (GeneralConfiguration with its text table,
            // SnapshotConfiguration) and the default profile.
            LicensingContext.TextSource = Messages.GetText;
            Logger.Log(LogLevel.INFO, "Start " + string.Join(" ", args) + " in " + GeneralConfiguration.PackageFolder + ", snapshots " + SnapshotConfiguration.SnapShotFolder);
            try
            {
                ProfileConfiguration.SetCurrentPropfile(ProfileConfiguration.CurrentProfile);
            }
            catch (FileNotFoundException ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }

            // Without a valid, active licence the program ends here (LicenseCheckModel.CheckLicenseOnStartup).
            if (!new LicenseCheckModel(TordadexLicense.LicenseCheckService, AboutWindowViewModelImplementation.CreateAboutFormParameters()).CheckLicenseRuntime())
            {
                Shutdown(0);
                return;
            }

            Pools.Wrappers[FormName.LicenseForm] = new LicenseFormWrapper();
            LicenseChecker.CheckLicense(StartMode);
        }

        /// <summary>
        /// After the licence date checks: the licence window where restrictions hold, then the
        /// command of the command line, or the start screen.
        /// </summary>
        private void StartMode()
        {
            if (LicenseFormWrapper.IsShowingOnStart)
            {
                Pools.ShowDialog(FormName.LicenseForm);
                if (LicenseFormWrapper.IsCancel)
                {
                    Shutdown(0);
                    return;
                }
            }

            ICmdLineCommand command = null;
            try
            {
                command = CmdArgs.Parse(args);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Command line not understood: " + string.Join(" ", args));
            }

            if (command == null)
            {
                Pools.Show(FormName.SelectMode);
            }
            else
            {
                JoinCommands();
                command.Execute();
                if (command is WaitingUserAction)
                {
                    Pools.Show(FormName.WaitingForUserAction);
                }
            }

            if (Pools.Forms.Count == 0)
            {
                Shutdown(0);
                return;
            }
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        /// <summary>
        /// Each command of the command line runs the operation it names.
        /// </summary>
        public static void JoinCommands()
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
        /// "-p diff msi profile": the profile file given becomes the current profile.
        /// </summary>
        private static void LoadCommandLineProfile()
        {
            if (!string.IsNullOrEmpty(CmdArgs.profileName))
            {
                ProfileConfiguration.SetCurrentPropfile(new ProfileConfiguration(Path.GetFileNameWithoutExtension(CmdArgs.profileName)));
            }
        }
    }
}
