namespace MsiDataModel
{
    using System.Collections.Generic;

    /// <summary>
    /// A column and the values of all rows in it, one slot per row record.
    /// </summary>
    public class MsiColumn
    {
        private readonly List<object> values = new List<object>();

        public string Name { get; set; }

        /// <summary>
        /// The 1-based position in the table.
        /// </summary>
        public int Order { get; set; }

        public MsiColumnInfo DataType { get; set; }

        internal object this[int record]
        {
            get { return this.values[record]; }
            set { this.values[record] = value; }
        }

        internal void NewRecord()
        {
            this.values.Add(null);
        }
    }
}
