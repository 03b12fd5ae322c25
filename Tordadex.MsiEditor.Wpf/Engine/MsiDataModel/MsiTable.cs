namespace Tordadex.MsiEditor.MsiDataModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Tordadex.MsiEditor.Constants.Enums;

    /// <summary>
    /// The columns of a table, by position or by name (null for a name the table lacks).
    /// </summary>
    public class MsiColumnCollection : List<MsiColumn>
    {
        public MsiColumn this[string columnName] => this.FirstOrDefault(c => string.Equals(c.ColumnName, columnName, StringComparison.Ordinal));
    }

    /// <summary>
    /// The rows of a table, in order and by key (<see cref="MsiRow.GetDictionaryKey"/>).
    /// </summary>
    public class MsiRowCollection : List<MsiRow>
    {
        public Dictionary<string, MsiRow> DictionaryOfRows { get; } = new Dictionary<string, MsiRow>();

        /// <summary>Gets the row with the given key, or null.</summary>
        public MsiRow GetByKeys(string key)
        {
            MsiRow row;
            return key != null && DictionaryOfRows.TryGetValue(key, out row) ? row : null;
        }

        internal void AddRow(MsiRow row)
        {
            Add(row);
            DictionaryOfRows[row.Key] = row;
        }

        internal void RemoveRow(MsiRow row)
        {
            Remove(row);
            if (DictionaryOfRows.TryGetValue(row.Key, out var keyed) && keyed == row)
            {
                DictionaryOfRows.Remove(row.Key);
            }
        }

        internal void ReKey(MsiRow row, string oldKey)
        {
            // A row not yet added to the table is not keyed.
            if (DictionaryOfRows.TryGetValue(oldKey, out var keyed) && keyed == row)
            {
                DictionaryOfRows.Remove(oldKey);
                DictionaryOfRows[row.Key] = row;
            }
        }
    }

    /// <summary>
    /// A table of a package: its columns, rows and change state.
    /// </summary>
    public class MsiTable
    {
        private MsiTableState state;

        internal MsiTable(Msi msi, string tableName, IEnumerable<KeyValuePair<string, string>> columns, ICollection<string> keys)
        {
            Msi = msi;
            TableName = tableName;
            foreach (var column in columns)
            {
                Columns.Add(new MsiColumn(this, column.Key, column.Value, Columns.Count, keys.Contains(column.Key)));
            }

            KeyColumns = Columns.Where(c => c.IsKeyColumn).ToList();
        }

        /// <summary>Raised when a row is added, removed or changed.</summary>
        public event EventHandler TableChanged;

        public Msi Msi { get; }

        public string TableName { get; }

        public MsiColumnCollection Columns { get; } = new MsiColumnCollection();

        public List<MsiColumn> KeyColumns { get; }

        public MsiRowCollection Rows { get; } = new MsiRowCollection();

        /// <summary>Gets the rows as the grid shows them, removed rows included.</summary>
        public ObservableCollection<MsiRowView> DefaultView { get; } = new ObservableCollection<MsiRowView>();

        public MsiTableState State
        {
            get { return state; }
            internal set { state = value; }
        }

        /// <summary>Gets or sets whether the table is not yet in the package.</summary>
        internal bool IsNew { get; set; }

        /// <summary>Gets whether the table holds unsaved changes.</summary>
        public bool IsChanged => State != MsiTableState.Unchanged || Rows.Any(r => r.RowState != MsiRowState.Unchanged);

        /// <summary>Makes a row with the columns' defaults (empty text, null numbers), not yet in the table.</summary>
        public MsiRow NewRow()
        {
            return new MsiRow(this, Columns.Select(c => c.DataType == typeof(string) && !c.ColumnInfo.IsNullable ? (object)string.Empty : null).ToArray(), MsiRowState.Added);
        }

        /// <summary>Adds a new row; its key must not be taken by another row.</summary>
        public MsiRow AddRow(MsiRow row)
        {
            if (Rows.GetByKeys(row.Key) != null)
            {
                throw new ArgumentException($"Table {TableName} already has a row with the key {row.Key}.");
            }

            row.RowState = MsiRowState.Added;
            Rows.AddRow(row);
            DefaultView.Add(new MsiRowView(row));
            OnRowChanged();
            return row;
        }

        /// <summary>Adds a row of the given values (in column order).</summary>
        public MsiRow AddRow(params object[] values)
        {
            var row = NewRow();
            for (int i = 0; i < values.Length; i++)
            {
                row[i] = values[i];
            }

            return AddRow(row);
        }

        /// <summary>Removes a row: an added row goes at once, another one is marked Deleted until the save.</summary>
        public void RemoveRow(MsiRow row)
        {
            if (row.RowState == MsiRowState.Added)
            {
                Rows.RemoveRow(row);
                var view = DefaultView.FirstOrDefault(v => v.Row == row);
                DefaultView.Remove(view);
            }
            else
            {
                row.RowState = MsiRowState.Deleted;
            }

            OnRowChanged();
        }

        /// <summary>Takes back the removal of a row not yet saved (it is Updated again if a cell of it was changed).</summary>
        public void RestoreRow(MsiRow row)
        {
            if (row.RowState == MsiRowState.Deleted)
            {
                row.RowState = row.Cells.Any(c => c.IsModified) ? MsiRowState.Updated : MsiRowState.Unchanged;
                OnRowChanged();
            }
        }

        /// <summary>
        /// Tells whether giving <paramref name="row"/>'s column <paramref name="columnName"/> the value <paramref name="value"/>
        /// would give it the key of another row.
        /// </summary>
        public bool IsPKDuplicated(MsiRow row, string columnName, string value)
        {
            var column = Columns[columnName];
            if (column == null || !column.IsKeyColumn)
            {
                return false;
            }

            var keys = row.Keys;
            keys[KeyColumns.IndexOf(column)] = value;
            var other = Rows.GetByKeys(MsiRow.GetDictionaryKey(keys));
            return other != null && other != row;
        }

        public override string ToString()
        {
            return TableName;
        }

        internal void Load(IEnumerable<object[]> rows)
        {
            foreach (var values in rows)
            {
                var row = new MsiRow(this, values, MsiRowState.Unchanged);
                Rows.AddRow(row);
                DefaultView.Add(new MsiRowView(row));
            }
        }

        /// <summary>After a save: deleted rows go, the others are as the package holds them.</summary>
        internal void AcceptChanges()
        {
            foreach (var row in Rows.Where(r => r.RowState == MsiRowState.Deleted).ToList())
            {
                Rows.RemoveRow(row);
                DefaultView.Remove(DefaultView.First(v => v.Row == row));
            }

            foreach (var row in Rows)
            {
                row.AcceptChanges();
            }

            IsNew = false;
            State = MsiTableState.Unchanged;
        }

        internal void OnRowChanged()
        {
            if (State == MsiTableState.Unchanged)
            {
                State = MsiTableState.Modified;
            }

            TableChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
