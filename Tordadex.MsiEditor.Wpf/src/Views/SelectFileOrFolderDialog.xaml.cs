/*
 * Code-behind for a dialog window that hides its minimize and maximize buttons once
 * SourceInitialized fires and its native window exists.
 */
using Tordadex.MsiEditor.Wpf.UI.Tabs.Windows;
using System.Windows;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for SelectFileOrFolderDialog.xaml
    /// </summary>
    public partial class SelectFileOrFolderDialog : Window
    {
        public SelectFileOrFolderDialog()
        {
            InitializeComponent();
            this.SourceInitialized += (x, y) => this.HideMinimizeAndMaximizeButtons();
        }
    }
}
