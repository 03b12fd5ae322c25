/*
 * Code-behind that only loads this control's layout defined in XAML and adds no logic.
 */
using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for AppxApplicationManageControl.xaml
    /// </summary>
    public partial class AppxApplicationManageControl : UserControl
    {
        public AppxApplicationManageControl()
        {
            InitializeComponent();
        }
    }
}
