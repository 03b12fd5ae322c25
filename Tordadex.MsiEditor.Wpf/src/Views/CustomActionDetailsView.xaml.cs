/*
 * Code-behind for a user control that, after loading its XAML, sets a new
 * CustomActionDetailsViewModel as its own data context for its bindings.
 */
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.CustomActionTab;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for CustomActionDetailsView.xaml
    /// </summary>
    public partial class CustomActionDetailsView : UserControl
    {
        public CustomActionDetailsView()
        {
            InitializeComponent();
            this.DataContext = new CustomActionDetailsViewModel();
        }
    }
}
