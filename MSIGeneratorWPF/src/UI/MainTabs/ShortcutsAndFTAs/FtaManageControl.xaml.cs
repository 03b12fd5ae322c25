/*
 * Code-behind that only loads this control's XAML layout and adds no logic.
 */
using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for FtaManageControl.xaml
    /// </summary>
    public partial class FtaManageControl : UserControl
    {
        public FtaManageControl()
        {
            InitializeComponent();
        }
    }
}
