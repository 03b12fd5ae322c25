/*
 * Code-behind that only loads this control's layout defined in XAML and adds no logic.
 */
using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for AppvShortcutsManageControl.xaml
    /// </summary>
    public partial class AppvShortcutsManageControl : UserControl
    {
        public AppvShortcutsManageControl()
        {
            InitializeComponent();
        }
    }
}
