/*
 * Code-behind for the property selection dialog; it loads its content and disables minimizing.
 */
using System.Windows;
using Tordadex.MsiEditor.Wpf.Controls.TabsGrid;

namespace Tordadex.MsiEditor.Wpf.UI.Windows
{
    /// <summary>
    /// Interaction logic for SelectPropertyDialog.xaml
    /// </summary>
    public partial class SelectPropertyDialog
    {
        public SelectPropertyDialog()
        {
            InitializeComponent();
            // Deferred until SourceInitialized, when the native handle exists.
            SourceInitialized += (x, y) => { this.DisableMinimizeButton(); };
        }
    }
}
