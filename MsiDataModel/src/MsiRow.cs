namespace MsiDataModel
{
    /// <summary>
    /// A row of a table; its values live in the table's columns. A null cell reads as null.
    /// </summary>
    public class MsiRow
    {
        private readonly MsiTable table;
        private readonly int record;

        internal MsiRow(MsiTable table, int record)
        {
            this.table = table;
            this.record = record;
        }

        public MsiTable Table
        {
            get { return this.table; }
        }

        public object this[int index]
        {
            get { return this.table.Columns[index][this.record]; }
            set { this.table.Columns[index][this.record] = value; }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a column the table lacks.
        /// </summary>
        public object this[string columnName]
        {
            get { return this.table.Columns[columnName][this.record]; }
            set { this.table.Columns[columnName][this.record] = value; }
        }

        public object this[MsiColumn column]
        {
            get { return column[this.record]; }
            set { column[this.record] = value; }
        }
    }
}
