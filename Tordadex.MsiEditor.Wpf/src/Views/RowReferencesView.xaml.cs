/*
 * Code-behind for a user control that creates its own RowReferencesViewModel as data context. Its
 * handlers take the grid under the mouse and hit-test the TableView. Double-clicks and context
 * menus on column headers are marked handled. A double-click on a row asks the view model to go to
 * a table.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Grid;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for RowReferencesView.xaml
    /// </summary>
    public partial class RowReferencesView : UserControl
    {
       

        public RowReferencesView()
        {
            InitializeComponent();
            this.DataContext = new RowReferencesViewModel();
          
        }


        private void MouseDoubleClickHandler(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is GridControl candidateTable))
                return;
            if (!(candidateTable.View is TableView view))
                return;
            var hitInfo = view.CalcHitInfo(e.OriginalSource as DependencyObject);
            // Marking a header double-click as handled stops it from travelling further up the
            // visual tree.
            if (hitInfo.InColumnHeader && e.ClickCount == 2)
            {
                e.Handled = true;
            }
            if (hitInfo.InRow && e.ClickCount == 2)
            {
                if (!(DataContext is RowReferencesViewModel viewModel))
                    return;
              
                // A null argument is passed, so GoToTable does not receive the row that was
                // clicked.
                viewModel.GoToTable(null);
            }
        }

        private void OnContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            if (!(sender is GridControl candidateTable))
                return;
            if (!(candidateTable.View is TableView view))
                return;

            var hitInfo = view.CalcHitInfo(e.OriginalSource as DependencyObject);

            // Only column headers lose the context menu; rows and other areas still open it.
            if (hitInfo.InColumnHeader)
            {
                e.Handled = true;
            }
        }
    }
}
