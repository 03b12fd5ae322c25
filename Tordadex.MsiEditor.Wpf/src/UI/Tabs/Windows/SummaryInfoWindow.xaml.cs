/*
 * Window whose code-behind only loads its XAML markup.
 */
using System.Windows;


namespace Tordadex.MsiEditor.Wpf.UI.Tabs.Windows
{
    public partial class SummaryInfoWindow : Window
    {
        public SummaryInfoWindow()
        {
            InitializeComponent();
        }
    }
}
