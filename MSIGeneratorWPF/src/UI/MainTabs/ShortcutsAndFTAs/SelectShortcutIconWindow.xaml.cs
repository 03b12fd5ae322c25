/*
 * Creates the shortcut icon selection window and uses the SelectIcon wrapper from Pools as its
 * data context, so its XAML bindings work against that wrapper.
 */
using MSIGeneratorWPF.BAL;
using System.Windows;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for SelectShortcutIconWindow.xaml
    /// </summary>
    public partial class SelectShortcutIconWindow : Window
    {
        public SelectShortcutIconWindow()
        {
            InitializeComponent();

            // The `as` cast yields null if the pooled object is not a SelectIconWrapper, which
            // leaves the window with no binding source.
            var selectIconWrapper = Pools.GetWrapper(FormName.SelectIcon) as BAL.Wrappers.SelectIconWrapper;
            DataContext = selectIconWrapper;
        }
    }
}
