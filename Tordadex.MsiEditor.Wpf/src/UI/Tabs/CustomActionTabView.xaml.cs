/*
 * Code-behind for the custom action tab: the constructor only loads the XAML content, and the
 * class adds no behaviour of its own.
 */
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.CustomActionTab;
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Tabs
{
    /// <summary>
    /// Interaction logic for CustomActionTabView.xaml
    /// </summary>
    public partial class CustomActionTabView : UserControl
    {
        public CustomActionTabView()
        {
            InitializeComponent();
        }
    }
}
