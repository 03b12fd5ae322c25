/*
 * Code-behind for the package information control; it only loads its XAML content and has no logic
 * of its own.
 */
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;

namespace Tordadex.MsiEditor.Wpf.UI.Tabs
{
    /// <summary>
    /// Interaction logic for PackageInformationControl.xaml
    /// </summary>
    public partial class PackageInformationControl : UserControl
    {
        public PackageInformationControl()
        {
            InitializeComponent();
        }
    }
}
