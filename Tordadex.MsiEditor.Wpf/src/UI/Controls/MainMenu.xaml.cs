/*
 * Code-behind for a menu control that only loads its XAML.
 */
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
    public partial class MainMenu : UserControl
    {
        public MainMenu()
        {
            InitializeComponent();
        }
    }
}
