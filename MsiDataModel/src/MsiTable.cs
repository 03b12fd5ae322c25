namespace MsiDataModel
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public class MsiTable
    {
        private readonly RecordManager recordManager;

        public MsiTable()
        {
            this.Columns = new MsiColumnCollection();
            this.Rows = new List<MsiRow>();
            this.recordManager = new RecordManager(this);
        }

        public string Name { get; set; }

        /// <summary>
        /// One of _Columns, _Storages, _Streams and _Tables.
        /// </summary>
        public bool IsSystem { get; set; }

        public MsiColumnCollection Columns { get; private set; }

        public List<MsiRow> Rows { get; private set; }

        /// <summary>
        /// A row with a slot in every column; the caller adds it to Rows.
        /// </summary>
        public MsiRow NewRow()
        {
            int record = this.recordManager.NewRecord();
            var row = new MsiRow(this, record);
            this.recordManager[record] = row;
            return row;
        }
    }

    /// <summary>
    /// Columns in table order, also found by name (KeyNotFoundException for a name the table lacks).
    /// </summary>
    public class MsiColumnCollection : KeyedCollection<string, MsiColumn>
    {
        protected override string GetKeyForItem(MsiColumn item)
        {
            return item.Name;
        }
    }
}
