using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Grid;
using Tordadex.MsiEditor.Wpf.Events;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.ViewModels.Events;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab;
using Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype;
using Tordadex.MsiEditor.MsiDataModel.Helpers;
using GridControl = DevExpress.Xpf.Grid.GridControl;

namespace Tordadex.MsiEditor.Wpf.UI.Tabs
{
    /// <summary>
    /// Interaction logic for TablesEditorView.xaml
    /// </summary>
    public partial class TablesEditorView : IMainTabItemControl
    {
        private readonly TablesEditorGridColumnsManager columnsManager = new TablesEditorGridColumnsManager();

        public TablesEditorView()
        {
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                if (e.NewValue is TablesEditorViewModel viewModel)
                    viewModel.PropertyChanged += (o, a) =>
                    {
                        if (a.PropertyName == nameof(TablesEditorViewModel.Columns))
                            BuildColumns();
                        else if (a.PropertyName == nameof(TablesEditorViewModel.SelectedRow) && viewModel.SelectedRow != TableGrid.View.DataGrid.SelectedItem)
                        {
                            TableGrid.View.DataGrid.SelectedItem = viewModel.SelectedRow;
                            if (viewModel.SelectedRow != null)
                                TableGrid.View.DataGrid.ScrollIntoView(viewModel.SelectedRow);
                        }
                    };
                BuildColumns();
            };
            TableGrid.View.DataGrid.SelectionChanged += (s, e) =>
            {
                if (DataContext is TablesEditorViewModel viewModel)
                    viewModel.SelectedRow = TableGrid.View.DataGrid.SelectedItem as TableRowViewModel;
            };

            // The formula bar edits the grid's current cell; a key pressed in a cell's editor goes to the editor first.
            TableGrid.View.DataGrid.CurrentCellChanged += (s, e) => FormulaBar.CurentCell = CurrentCellViewModel();
            TableGrid.View.DataGrid.PreviewKeyDown += (s, e) => PassKeyToEditor(e);
            CoreHelper.EventAggregator.GetEvent<EditingFormulaBarFinishedEvent>().Subscribe(GoToCell, Microsoft.Practices.Prism.PubSubEvents.ThreadOption.UIThread);
        }

        /// <summary>
        /// Hands a key pressed in a cell's editor to the editor (ProcessKeyEvent), as DevExpress's grid does. Plain Escape first
        /// drops the editor's pending value, whatever the editor, so that the grid ending the edit commits nothing. An editor
        /// that hands the key on raises it anew on its text box (from where it goes on to the grid): the pressed key is then
        /// handled, so that it does not act twice.
        /// </summary>
        private static void PassKeyToEditor(KeyEventArgs e)
        {
            var editor = (e.OriginalSource as DependencyObject)?.FindAncestor<GridCellControl>();
            if (editor == null)
                return;
            if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                editor.CurrentValue = editor.Value;
            var handedOn = false;
            KeyEventHandler seen = (o, a) => handedOn |= a != e;
            editor.AddHandler(Keyboard.KeyDownEvent, seen, true);
            try
            {
                editor.ProcessKeyEvent(e);
            }
            finally
            {
                editor.RemoveHandler(Keyboard.KeyDownEvent, seen);
            }

            e.Handled |= handedOn;
        }

        /// <summary>The cell of the current row and column, as the formula bar edits it (none without a row).</summary>
        private Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels.ICellViewModel CurrentCellViewModel()
        {
            var cell = TableGrid.View.DataGrid.CurrentCell;
            var index = cell.Column == null ? -1 : TableGrid.View.DataGrid.Columns.IndexOf(cell.Column);
            var row = cell.Item as TableRowViewModel;
            return row == null || index < 0 || index >= row.Cells.Count ? null : row.Cells[index];
        }

        /// <summary>After an edit in the formula bar: the grid's focus goes back to the edited cell.</summary>
        private void GoToCell(GoToItemEventArgs args)
        {
            var row = (TableGrid.ItemsSource as System.Collections.IEnumerable)?.OfType<TableRowViewModel>().FirstOrDefault(r => r.Row == args.Row);
            var column = TableGrid.Columns.FirstOrDefault(c => Equals(c.Header, args.ColumnName));
            if (row == null || column == null)
                return;
            TableGrid.View.DataGrid.CurrentCell = new DataGridCellInfo(row, column.DataGridColumn);
            TableGrid.View.DataGrid.Focus();
        }

        /// <summary>
        /// Gives the grid a column for each column of the shown table, bound to that cell of each row.
        /// </summary>
        private void BuildColumns()
        {
            TableGrid.Columns.Clear();
            FormulaBar.CurentCell = null;
            if (!(DataContext is TablesEditorViewModel viewModel) || viewModel.CurrentTable == null)
                return;
            var cellTemplates = (GridDataTemplateSelector)FindResource("CellTemplates");
            for (int i = 0; i < viewModel.Columns.Count; i++)
            {
                // Each cell is shown by its state and edited by the editor the column's type asks for.
                var column = new GridColumn
                {
                    FieldName = $"Cells[{i}]",
                    Header = viewModel.Columns[i].ColumnName,
                    CellDisplayTemplate = (DataTemplate)FindResource("CellDisplayTemplate"),
                    CellEditTemplate = cellTemplates.GetTemplate(viewModel.Columns[i]),
                    ReadOnly = viewModel.Columns[i].IsReadOnly || viewModel.Columns[i].IsInfoColumn
                };
                column.DataGridColumn.SortMemberPath = $"Cells[{i}].Value";
                column.DataGridColumn.ClipboardContentBinding = new System.Windows.Data.Binding($"Cells[{i}].Value");
                TableGrid.Columns.Add(column);
                columnsManager.SetColumnWidth(column, viewModel.Columns[i], viewModel.Columns[i].ColumnName, viewModel.CurrentTable.TableName);
            }
        }

        #region IMainTabItem Members

        public IMainTabItemViewModel GetMainTabItemViewModel()
        {
            if (DataContext == null)
            GetBindingExpression(DataContextProperty).UpdateTarget();
            return DataContext as IMainTabItemViewModel;
        }

        #endregion


        /// <summary>
        /// Keeps the selected table in view and publishes a table change; a cleared selection
        /// returns early and publishes nothing.
        /// </summary>
        private void ListViewTables_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listView = (ListView)sender;
            var selectedTable = listView.SelectedItem;
            if (selectedTable == null)
                return;
            if (ListViewTables.Items.Contains(selectedTable))
            {
                // A KeyNotFoundException from the first scroll gets one retry; a second one
                // propagates to the caller.
                try
                {
                    ListViewTables.ScrollIntoView(selectedTable);
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                    ListViewTables.ScrollIntoView(selectedTable);
                }
            }

            // Published with a null payload, so subscribers get no table name from the event
            // itself.
            CoreHelper.EventAggregator.GetEvent<CurrentTableChangeEvent>().Publish(null);
        }

        /// <summary>
        /// A double-click on a column header is swallowed; a double-click on a row sends the
        /// focused row to the validation-source command.
        /// </summary>
        private void MouseDoubleClickHandler(object sender, MouseButtonEventArgs e)
        {
            var view = sender as TableView;

            if (view == null)
            {
                return;
            }
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            TableViewHitInfo hitInfo = view.CalcHitInfo(originalSource);
            if ((hitInfo.InColumnHeader) && (e.ClickCount == 2))
            {
                // Marking it handled stops the header double-click from routing further.
                e.Handled = true;
            }

            if ((hitInfo.InRow) && (e.ClickCount == 2))
            {
                TablesEditorViewModel viewModel = view.DataContext as TablesEditorViewModel;
                if (viewModel != null)
                {
                    // The focused row is passed, not a row taken from the hit info.
                    var row = view.FocusedRowData.Row;
                    viewModel.SelectValidationResultSourceCommand.Execute(row);
                }
            }
        }




        /// <summary>
        /// Suppresses the context menu over column headers only; rows and cells keep theirs.
        /// </summary>
        private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var view = sender as TableView;

            if (view == null)
            {
                return;
            }
            DependencyObject originalSource = e.OriginalSource as DependencyObject;
            TableViewHitInfo hitInfo = view.CalcHitInfo(originalSource);
            if (hitInfo.InColumnHeader)
            {
                e.Handled = true;
            }
        }


    }
}
