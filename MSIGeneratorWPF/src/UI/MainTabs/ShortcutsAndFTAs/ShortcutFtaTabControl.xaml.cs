/*
 * Code-behind that only loads this tab control's XAML layout and adds no logic.
 */
using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for ShortcutFtaTabControl.xaml
    /// </summary>
    public partial class ShortcutFtaTabControl : UserControl
    {
        public ShortcutFtaTabControl()
        {
            InitializeComponent();
        }
    }
}
