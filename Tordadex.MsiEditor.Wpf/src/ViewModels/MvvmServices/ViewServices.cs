using System;
using System.Windows;
using System.Windows.Media;
using CommonServiceLocator;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using Tordadex.MsiEditor.Wpf.ViewModels.MvvmServices.ViewServices;
using VALVINEX.Common.UI.AboutWindow;

namespace Tordadex.MsiEditor.Wpf.ViewModels.MvvmServices
{
    /// <summary>Finds the services the views use (registered in the application's service locator).</summary>
    public static class ViewServiceLocator
    {
        public static T GetService<T>() => ServiceLocator.Current.GetInstance<T>();
    }
}

namespace Tordadex.MsiEditor.Wpf.ViewModels.MvvmServices.ViewServices
{
    /// <summary>Size, icon and title of a window a view model is shown in.</summary>
    public class StandardViewSettings
    {
        public double Width { get; set; } = double.NaN;
        public double MinWidth { get; set; }
        public double Height { get; set; } = double.NaN;
        public double MinHeight { get; set; }
        public ImageSource Icon { get; set; }
        public string WindowTitle { get; set; }
    }

    /// <summary>Shows view models in windows.</summary>
    public interface IViewService
    {
        bool? OpenDialog(object viewModel, StandardViewSettings settings);
    }

    /// <summary>
    /// Shows a view model as a modal window over the main window: the about window for an about
    /// view model, else a window whose content is the view model, shown by the view its
    /// ViewModelDataTemplate attribute names.
    /// </summary>
    public class ViewService : IViewService
    {
        public bool? OpenDialog(object viewModel, StandardViewSettings settings)
        {
            Window window = viewModel is AboutWindowViewModel ? new AboutWindowView() : new Window { Content = viewModel };
            ViewModelDataTemplateAttribute.RegisterTemplates(window.Resources);
            window.DataContext = viewModel;
            if (settings != null)
            {
                window.Width = settings.Width;
                window.MinWidth = settings.MinWidth;
                window.Height = settings.Height;
                window.MinHeight = settings.MinHeight;
                if (settings.Icon != null)
                    window.Icon = settings.Icon;
                if (settings.WindowTitle != null)
                    window.Title = settings.WindowTitle;
            }

            var owner = Configuration.GeneralConfig.MainWindow;
            if (owner != null && owner.IsVisible)
                window.Owner = owner;
            if (viewModel is IRequestCloseViewModel closing)
                closing.RequestClose += (s, e) => window.Close();
            return window.ShowDialog();
        }
    }
}
