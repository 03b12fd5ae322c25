/*
 * Code-behind for a user control, with no logic of its own: the constructor only calls
 * InitializeComponent to build the layout.
 */
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
    /// <summary>
    /// Interaction logic for CustomActionSimpleDetailsView.xaml
    /// </summary>
    public partial class CustomActionSimpleDetailsView : UserControl
    {
        public CustomActionSimpleDetailsView()
        {
            InitializeComponent();
        }
    }
}
