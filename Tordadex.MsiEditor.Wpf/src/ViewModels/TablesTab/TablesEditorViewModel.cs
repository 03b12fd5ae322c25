/*
 * Backs the tables tab. Choosing a table rebuilds the column and row view models, and each row
 * view model wraps an MsiRow with one cell view model per column, all sharing the owner's
 * undo/redo helper. Find searches the rows of every table and can switch tables to select a match.
 * Deleting a row records an undo step, and both adding and deleting a row call the owner's Refresh
 * so every tab rebuilds its rows.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Tordadex.MsiEditor.Constants.Enums;
using System.Windows.Input;
using Tordadex.MsiEditor.MsiDataModel.Helpers;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.Wpf.Events;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf.ViewModels.TablesTab
{
    /// <summary>A row of the grid: one cell view model per column.</summary>
    public class TableRowViewModel
    {
        public TableRowViewModel(MsiRow row, IEnumerable<ColumnViewModel> columns, Models.UndoRedoHelpers.UndoRedoHelper undoRedo)
        {
            Row = row;
            // Each cell records the row's value as OldValue when it is created, so rebuilding rows
            // in Refresh resets the "old" value to whatever the row held at that moment.
            Cells = columns.Select(c => new StandardCellViewModel(row, c, undoRedo)).ToList();
        }

        public MsiRow Row { get; }

        public List<StandardCellViewModel> Cells { get; }
    }

    /// <summary>
    /// The tables tab: the package's tables, the rows of the chosen one, and row deletion.
    /// </summary>
    public class TablesEditorViewModel : ViewModelBase, IMainTabItemViewModel
    {
        private readonly MsiViewModel owner;
        private MsiTable currentTable;
        private TableRowViewModel selectedRow;

        public TablesEditorViewModel(MsiViewModel owner)
        {
            this.owner = owner;
            // A match is accepted on either the row view model or its MsiRow. If nothing matches,
            // SelectedRow becomes null.
            SelectValidationResultSourceCommand = new Command(o => SelectedRow = Rows.FirstOrDefault(r => r == o || r.Row == o));
            DeleteRowCommand = new Command(o => DeleteRow(SelectedRow), o => SelectedRow != null && !owner.Msi.IsReadOnlyMode);
            // The new row only appears after owner.Refresh rebuilds the Rows list.
            AddRowCommand = new Command(o => { Helper.AddNewRowToTable(owner.Msi, CurrentTable.TableName); owner.Refresh(); }, o => CurrentTable != null && !owner.Msi.IsReadOnlyMode);
            // Assigning through the property, not the field, runs Refresh and publishes the change
            // event. The value is null when the package has no tables.
            CurrentTable = Tables.FirstOrDefault();
        }

        public string Header => "Tables";

        public MainTabItemType GetTabItemType() => MainTabItemType.Tables;

        public ObservableCollection<MsiTable> Tables => owner.Msi.Tables;

        public MsiTable CurrentTable
        {
            get { return currentTable; }
            set
            {
                // Refresh runs even when the same table is assigned again, which replaces all row
                // view models and clears nothing else.
                currentTable = value;
                Refresh();
                OnPropertyChanged(nameof(CurrentTable));
                CoreHelper.EventAggregator.GetEvent<CurrentTableChangeEvent>().Publish(null);
            }
        }

        public List<ColumnViewModel> Columns { get; private set; } = new List<ColumnViewModel>();

        public List<TableRowViewModel> Rows { get; private set; } = new List<TableRowViewModel>();

        public TableRowViewModel SelectedRow
        {
            get { return selectedRow; }
            set { selectedRow = value; OnPropertyChanged(nameof(SelectedRow)); }
        }

        public ICommand SelectValidationResultSourceCommand { get; }

        public ICommand DeleteRowCommand { get; }

        public ICommand AddRowCommand { get; }

        /// <summary>
        /// Selects the next (or previous) row, after the selected one and on through the tables (round to the
        /// start), that has a cell holding the text (any case); false when no row has one.
        /// </summary>
        public bool Find(string text, bool backwards)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            // The search covers every table in order, and deleted rows are included.
            var rows = Tables.SelectMany(t => t.Rows).ToList();
            // With no selection, a forward search starts at Count-1, so its first candidate is
            // index 0, and a backward search starts at 0, so its first candidate is the last row.
            // A selected row that is not in the list gives -1.
            var start = SelectedRow == null ? (backwards ? 0 : rows.Count - 1) : rows.IndexOf(SelectedRow.Row);
            // The loop runs Count times, so the selected row itself is checked last, after the
            // search wraps around. An empty list returns false.
            for (int i = 1; i <= rows.Count; i++)
            {
                // C# % keeps the sign of the dividend, hence the second modulo. With 5 rows, start
                // 0 and backwards, i=1 gives ((-1 % 5) + 5) % 5 = 4.
                var row = rows[((backwards ? start - i : start + i) % rows.Count + rows.Count) % rows.Count];
                if (!row.Cells.Any(c => c.Value?.ToString().IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                // Switching tables rebuilds Rows, which lets the First call below find a view
                // model for the matched row.
                if (row.Table != CurrentTable)
                    CurrentTable = row.Table;
                SelectedRow = Rows.First(r => r.Row == row);
                return true;
            }

            return false;
        }

        /// <summary>Builds the columns and rows of the current table anew.</summary>
        public void Refresh()
        {
            // Columns are built first because each row view model creates its cells from this
            // list.
            Columns = currentTable == null ? new List<ColumnViewModel>() : currentTable.Columns.Select(c => new ColumnViewModel(c)).ToList();
            Rows = currentTable == null ? new List<TableRowViewModel>() : currentTable.Rows.Select(r => new TableRowViewModel(r, Columns, owner.UndoRedo)).ToList();
            OnPropertyChanged(nameof(Columns));
            OnPropertyChanged(nameof(Rows));
        }

        private void DeleteRow(TableRowViewModel row)
        {
            var table = row.Row.Table;
            // The state is read before RemoveRow so that undo knows whether to add the row back as
            // new or to restore it.
            var wasAdded = row.Row.RowState == MsiRowState.Added;
            table.RemoveRow(row.Row);
            // Each undo or redo step refreshes every tab, because the row set of the table has
            // changed.
            owner.UndoRedo.Add(
                () => { if (wasAdded) table.AddRow(row.Row); else table.RestoreRow(row.Row); owner.Refresh(); },
                () => { table.RemoveRow(row.Row); owner.Refresh(); });
            owner.Refresh();
        }
    }
}
