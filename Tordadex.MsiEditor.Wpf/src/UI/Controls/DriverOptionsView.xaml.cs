/*
 * Code-behind for an options control that only initializes its markup components.
 */
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
    public partial class DriverOptionsView : UserControl
    {
        public DriverOptionsView()
        {
            InitializeComponent();
        }
    }
}
