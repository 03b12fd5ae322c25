/*
 * Hands out row slots for one MsiTable, reusing freed slot numbers before growing the row list,
 * and keeps each column's storage in step when a slot is added.
 */
namespace MsiDataModel
{
    using System;
    using System.Collections.Generic;

    public class RecordManager
    {
        private readonly List<MsiRow> rows;
        /// <summary>
        /// A stack of slot numbers that are free to reuse; NewRecord takes from its end.
        /// </summary>
        private readonly List<int> freeRecords = new List<int>();
        private readonly MsiTable table;

        internal RecordManager(MsiTable table)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table", "Parameter table cannot be null.");
            }

            this.table = table;
            this.rows = new List<MsiRow>();
        }

        /// <summary>
        /// Does no bounds check of its own, so a bad index throws from List.
        /// </summary>
        internal MsiRow this[int index]
        {
            get
            {
                return this.rows[index];
            }

            set
            {
                this.rows[index] = value;
            }
        }

        /// <summary>
        /// Reuse is last-in-first-out: with freeRecords [1, 2], this returns 2. Otherwise it
        /// appends a null slot, tells each column to grow, and returns the new last index.
        /// </summary>
        internal int NewRecord()
        {
            int record;
            if (this.freeRecords.Count > 0)
            {
                record = this.freeRecords[this.freeRecords.Count - 1];
                this.freeRecords.RemoveAt(this.freeRecords.Count - 1);
            }
            else
            {
                this.rows.Add(null);
                foreach (var column in this.table.Columns)
                {
                    column.NewRecord();
                }

                record = this.rows.Count - 1;
            }

            return record;
        }
    }
}
