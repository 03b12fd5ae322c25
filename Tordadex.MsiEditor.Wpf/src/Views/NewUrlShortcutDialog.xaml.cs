/*
 * Dialog that collects a URL for a new shortcut. It creates its own view model, is owned by the
 * main window, and exposes the view model's Url to the caller after it closes.
 */
using System.Windows;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.ShortcutTab;

namespace Tordadex.MsiEditor.Wpf.Views
{
    public partial class NewUrlShortcutDialog
    {
        public NewUrlShortcutDialog()
        {
            this.InitializeComponent();
            this.DataContext = new NewUrlShortcutDialogViewModel();
            this.Owner = GeneralConfig.MainWindow;
        }

        /// <summary>
        /// Gets the shortcut URL.
        /// </summary>
        /// <value>
        /// The shortcut URL.
        /// </value>
        public string ShortcutUrl
        {
            get
            {
                var viewModel = this.DataContext as NewUrlShortcutDialogViewModel;
                // Returns null when the DataContext has been replaced by something other than this
                // dialog's view model.
                return viewModel == null ? null : viewModel.Url;
            }
        }

        /// <summary>
        /// Hides Window.ShowDialog rather than overriding it, so the URL box gets focus before the
        /// modal loop starts. Callers holding only a Window reference reach the base method and
        /// skip this step.
        /// </summary>
        public new bool? ShowDialog()
        {
            this.UrlTexBox.Focus();
            return base.ShowDialog();
        }
    }
}
