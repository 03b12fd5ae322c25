/*
 * User control code-behind that only builds the control's XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Views
{
    public partial class UrlShortcutDetails : UserControl
    {
        public UrlShortcutDetails()
        {
            this.InitializeComponent();
        }
    }
}
