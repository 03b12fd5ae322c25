/*
 * Dialog for picking an icon: it builds its own view model from the given file path and temporary
 * folder.
 */
using System.Windows;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.UI.Windows
{
    /// <summary>
    /// Interaction logic for SelectIconWindow.xaml
    /// </summary>
    public partial class SelectIconWindow
    {
        public SelectIconWindow(string filePath, string msiTempFolder)
        {
            InitializeComponent();
            // Deferred until the native window handle exists.
            SourceInitialized += (x, y) => { this.DisableMinimizeButton(); };

            var selectIconViewModel = new SelectIconViewModel(filePath, msiTempFolder);

            DataContext = selectIconViewModel;
        }
    }
}
