/*
 * Code-behind that only loads this window's layout defined in XAML, with no logic.
 */
using VALVINEX.Common.UI;
using System.Windows;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for EditFtaWindow.xaml
    /// </summary>
    public partial class EditFtaWindow : Window
    {
        public EditFtaWindow()
        {
            InitializeComponent();
        }
    }
}
