using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CommonServiceLocator;
using Tordadex.MsiEditor.Licensing;
using Tordadex.MsiEditor.Wpf.CmdCommand;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.UI.Windows;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.ViewModels.MvvmServices.ViewServices;
using Tordadex.MsiEditor.Wpf.Views;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.Utils.IntegrityCheckSupport;

namespace Tordadex.MsiEditor.Wpf
{
    /// <summary>
    /// The editor's start: the services, the main window and its view model, the licence check
    /// (LicenseForm while no valid licence is saved), then the start's rest through the integrity gate
    /// (EditorLaunchTargets.ContinueStartup), which opens what the command line names.
    /// </summary>
    public partial class App : Application
    {
        private string[] args = new string[0];

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            args = e.Args;
            var services = new SimpleServiceLocator();
            services.Register<IDispatcherHelper>(new DispatcherHelper());
            services.Register<IViewService>(new ViewService());
            ServiceLocator.SetLocatorProvider(() => services);

            var viewModel = new MainWindowViewModel();
            var window = new MainWindowView { DataContext = viewModel };
            MainWindow = window;
            GeneralConfig.MainWindow = window;
            GeneralConfig.MainWindowViewModel = viewModel;
            CmdCommandManager.DataContextModel = viewModel;

            if (TordadexLicense.Details.IsLicensed)
            {
                window.Show();
            }
            else
            {
                TordadexLicense.Details.IsShowingOnStart = true;
                new LicenseForm().ShowDialog();
                if (!window.IsVisible)
                {
                    Shutdown();
                    return;
                }
            }

            try
            {
                IntegrityCheckerLauncher.InvokeEditorStoredCode(EditorLaunchTargets.ContinueStartup, this, new object[] { args });
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "The integrity check refused the editor's start.");
                ValvinexMessageBox.Show("MSI Editor", "The integrity check failed: the editor cannot start.", ValvinexMessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>The start's rest (called by the integrity gate): opens what the command line names.</summary>
        public void ContinueStartup()
        {
            CmdCommandManager.ParseCmdCommand(args);
        }
    }

    /// <summary>The service locator of the editor: one instance per service type.</summary>
    internal class SimpleServiceLocator : ServiceLocatorImplBase
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public void Register<T>(T instance) => instances[typeof(T)] = instance;

        protected override object DoGetInstance(Type serviceType, string key) => instances[serviceType];

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            if (instances.TryGetValue(serviceType, out var instance))
                yield return instance;
        }
    }

    /// <summary>Turns true into false and false into true.</summary>
    public class InverterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }
}
