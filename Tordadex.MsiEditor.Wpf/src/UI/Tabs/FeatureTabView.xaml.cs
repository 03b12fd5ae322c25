/*
 * Code-behind for a tab view. When a tree item is selected, it scrolls that item into view and
 * focuses it. It hands back its DataContext as the tab's view model, refreshing the DataContext
 * binding first if the context is still null.
 */
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Tabs
{
    /// <summary>
    /// Interaction logic for FeatureTabView.xaml
    /// </summary>
    public partial class FeatureTabView : UserControl, IMainTabItemControl
    {
        public FeatureTabView()
        {
            InitializeComponent();

        }
        private void OnTreeViewItemSelected(object sender, RoutedEventArgs e)
        {
            var item = sender as TreeViewItem;
            if (item != null)
            {
                item.BringIntoView();
                // Marking the event handled stops the selection from bubbling up, so parent tree
                // items don't repeat the scroll and focus.
                e.Handled = true;
                item.Focus();
            }
        }

        public IMainTabItemViewModel GetMainTabItemViewModel()
        {
            if (this.DataContext == null)
            {
                GetBindingExpression(FrameworkElement.DataContextProperty).UpdateTarget();
            }
            return this.DataContext as IMainTabItemViewModel;
        }


    }
}
