using System.Windows;

using Tordadex.VALVINEX.Common.UI.Helpers;

namespace Tordadex.MsiEditor.Wpf.UI.Tabs.Windows
{
    public partial class SummaryInfoWindow : Window
    {
        public SummaryInfoWindow()
        {
            // The window holds only what its XAML declares.
            InitializeComponent();
        }
    }
}
