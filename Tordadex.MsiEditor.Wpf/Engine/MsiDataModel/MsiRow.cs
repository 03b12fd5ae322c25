namespace Tordadex.MsiEditor.MsiDataModel
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Tordadex.MsiEditor.Constants;
    using Tordadex.MsiEditor.Constants.Enums;

    /// <summary>
    /// What a row gives for a null cell: it shows as "&lt;null&gt;" (and setting it, or that text, makes the cell null).
    /// </summary>
    public sealed class MsiNull
    {
        public const string Text = "<null>";

        public static readonly MsiNull Value = new MsiNull();

        private MsiNull()
        {
        }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// The state of one cell: whether it was changed and what the validations found.
    /// </summary>
    public class MsiCell : INotifyPropertyChanged
    {
        private readonly MsiRow row;
        private string softValidationResult;

        internal MsiCell(MsiRow row, MsiColumn column)
        {
            this.row = row;
            Column = column;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MsiColumn Column { get; }

        public string ColumnName => Column.ColumnName;

        public object Value
        {
            get { return row[Column.Index]; }
            set { row[Column.Index] = value; }
        }

        public bool IsModified { get; internal set; }

        public bool HasSoftValidationError { get; internal set; }

        public string SoftValidationResult
        {
            get { return softValidationResult; }
            set
            {
                softValidationResult = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SoftValidationResult)));
            }
        }

        public bool HasIceError { get; internal set; }

        public bool HasIceWarning { get; internal set; }

        public string IceValidationMessage { get; internal set; }

        public bool HasDataValidationError { get; internal set; }
    }

    /// <summary>
    /// A row of a table: its values (string, short, int, <see cref="MsiBinary"/> or null), its change state and its cells' states.
    /// </summary>
    public class MsiRow : INotifyPropertyChanged
    {
        private readonly object[] values;
        private readonly MsiCell[] cells;
        private MsiRowState rowState;

        internal MsiRow(MsiTable table, object[] values, MsiRowState rowState)
        {
            Table = table;
            this.values = values;
            this.rowState = rowState;
            cells = table.Columns.Select(c => new MsiCell(this, c)).ToArray();
            OriginalKeys = Keys;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MsiTable Table { get; }

        public MsiRowState RowState
        {
            get { return rowState; }
            internal set
            {
                rowState = value;
                OnPropertyChanged(nameof(RowState));
            }
        }

        /// <summary>Gets the values of the key columns (a new array each time).</summary>
        public object[] Keys => Table.KeyColumns.Select(c => values[c.Index] ?? MsiNull.Value).ToArray();

        /// <summary>Gets the row's key in <see cref="MsiRowCollection.DictionaryOfRows"/>.</summary>
        public string Key => GetDictionaryKey(Keys);

        /// <summary>Gets the key values the row has in the package (before unsaved key edits).</summary>
        internal object[] OriginalKeys { get; private set; }

        public IEnumerable<MsiCell> Cells => cells;

        public object this[int columnIndex]
        {
            get { return values[columnIndex] ?? MsiNull.Value; }
            set { SetValue(Table.Columns[columnIndex], value); }
        }

        public object this[string columnName]
        {
            get { return values[Column(columnName).Index] ?? MsiNull.Value; }
            set { SetValue(Column(columnName), value); }
        }

        /// <summary>Joins key values the way rows are keyed: "Foo" and "Bar" give "Foo.Bar".</summary>
        public static string GetDictionaryKey(object[] keys)
        {
            return string.Join(".", keys.Select(k => k?.ToString() ?? string.Empty));
        }

        /// <summary>Gets the value as stored (null for a null cell).</summary>
        internal object GetStoredValue(int columnIndex)
        {
            return values[columnIndex];
        }

        public MsiCell GetCell(string columnName)
        {
            return cells[Column(columnName).Index];
        }

        /// <summary>Marks a cell as changed or not; a changed cell makes an unchanged row Updated.</summary>
        public void UpdateCellState(string columnName, bool isChanged)
        {
            GetCell(columnName).IsModified = isChanged;
            if (isChanged && RowState == MsiRowState.Unchanged)
            {
                RowState = MsiRowState.Updated;
                Table.OnRowChanged();
            }
        }

        public void SetSoftValidationError(string columnName, bool hasError)
        {
            GetCell(columnName).HasSoftValidationError = hasError;
        }

        public void SetDataValidationError(string columnName, bool hasError)
        {
            GetCell(columnName).HasDataValidationError = hasError;
        }

        public void SetIceValidationError(string columnName, bool hasError, string message)
        {
            var cell = GetCell(columnName);
            cell.HasIceError = hasError;
            cell.IceValidationMessage = message;
        }

        public void SetIceValidationWarning(string columnName, bool hasWarning, string message)
        {
            var cell = GetCell(columnName);
            cell.HasIceWarning = hasWarning;
            cell.IceValidationMessage = message;
        }

        /// <summary>Gets the state the grid's state column shows.</summary>
        public RowStateTypeEnum RowStateType =>
            RowState == MsiRowState.Added ? RowStateTypeEnum.Added :
            RowState == MsiRowState.Deleted ? RowStateTypeEnum.Removed :
            RowState == MsiRowState.Updated ? RowStateTypeEnum.Updated : RowStateTypeEnum.None;

        /// <summary>After a save: the row is as the package holds it.</summary>
        internal void AcceptChanges()
        {
            foreach (var cell in cells)
            {
                cell.IsModified = false;
            }

            OriginalKeys = Keys;
            RowState = MsiRowState.Unchanged;
        }

        private MsiColumn Column(string columnName)
        {
            return Table.Columns[columnName] ?? throw new KeyNotFoundException($"Table {Table.TableName} has no column {columnName}.");
        }

        private void SetValue(MsiColumn column, object value)
        {
            value = Convert(column, value);
            if (Equals(values[column.Index], value))
            {
                return;
            }

            if (RowState == MsiRowState.Deleted)
            {
                throw new InvalidOperationException("A deleted row cannot be changed.");
            }

            string oldKey = Key;

            // A row of the table may not take another row's key (a new row is checked when it is added).
            if (column.IsKeyColumn && Table.Rows.GetByKeys(oldKey) == this)
            {
                var keys = Keys;
                keys[Table.KeyColumns.IndexOf(column)] = value;
                var other = Table.Rows.GetByKeys(GetDictionaryKey(keys));
                if (other != null && other != this)
                {
                    throw new InvalidOperationException($"Table {Table.TableName} already has a row with the key {GetDictionaryKey(keys)}.");
                }
            }

            values[column.Index] = value;
            if (column.IsKeyColumn)
            {
                Table.Rows.ReKey(this, oldKey);
            }

            UpdateCellState(column.ColumnName, true);
            OnPropertyChanged("Item[]");
        }

        /// <summary>Turns a value typed in the grid into the column's type ("&lt;null&gt;", or "" in a number or binary column, is null).</summary>
        private static object Convert(MsiColumn column, object value)
        {
            var text = value as string;
            if (value == null || value is MsiNull || text == MsiNull.Text || (text?.Length == 0 && column.DataType != typeof(string)))
            {
                return null;
            }

            if (column.DataType == typeof(short))
            {
                return System.Convert.ToInt16(value);
            }

            if (column.DataType == typeof(int))
            {
                return System.Convert.ToInt32(value);
            }

            // A binary cell's data comes from a file (MsiBinary); text is no stream's content.
            if (column.DataType == typeof(MsiBinary) && !(value is MsiBinary))
            {
                throw new InvalidOperationException($"The binary column {column.ColumnName} takes a file, not {value}.");
            }

            return column.DataType == typeof(string) ? value.ToString() : value;
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// A row as the grid shows it: the row, its state and the column last selected in it.
    /// </summary>
    public class MsiRowView
    {
        public MsiRowView(MsiRow row)
        {
            Row = row;
        }

        public MsiRow Row { get; }

        public MsiRowState RowState => Row.RowState;

        public RowStateTypeEnum RowStateType => Row.RowStateType;

        public string SelectedColumn { get; set; }

        public MsiCell this[int columnIndex] => Row.Cells.ElementAt(columnIndex);

        public MsiCell this[string columnName] => Row.GetCell(columnName);
    }
}
