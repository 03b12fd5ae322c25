using System;
using System.IO;
using System.Windows;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Snapshots.ExternalTools.SnapshotTools;
using MSIGeneratorWPF.BAL;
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

            // The capture method configured now (its first use sets the snapshot folder), so that
            // the folder the command line gives stays.
            ExternalSnapshotTool.Configure();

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
                CmdCommands.Join();
                CmdCommands.Ended += () => Dispatcher.BeginInvoke(new Action(() => Shutdown(0)));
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
    }
}
