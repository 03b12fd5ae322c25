/*
 * Code-behind for a window that only loads its XAML and hides the minimize and maximize buttons.
 */
using System.Windows;
using Tordadex.MsiEditor.Wpf.UI.Tabs.Windows;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for AddDropTablesWindow.xaml
    /// </summary>
    public partial class AddDropTablesWindow: Window
    {
        public AddDropTablesWindow()
        {
            InitializeComponent();
            // SourceInitialized is the earliest point at which the native window handle exists.
            this.SourceInitialized += (x, y) => this.HideMinimizeAndMaximizeButtons();
        }
    }
}
