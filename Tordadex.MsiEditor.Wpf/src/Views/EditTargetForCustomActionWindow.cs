/*
 * Closes this window when its CustomActionDetailsViewModel raises WindowClose, subscribing only
 * after the window has loaded and its DataContext is available.
 */
using System.Windows;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.CustomActionTab;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for EditTargetForCustomActionWindow.xaml
    /// </summary>
    public partial class EditTargetForCustomActionWindow : Window
    {
        public EditTargetForCustomActionWindow()
        {
            InitializeComponent();

            Loaded += OnEditTargetWindowLoaded;
        }

        private void OnEditTargetWindowLoaded(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as CustomActionDetailsViewModel;
            // Any other DataContext, or none, leaves the window with no view-model-driven close.
            if (vm == null)
                return;

            vm.WindowClose += (s, arg) => Close();
        }
    }
}
