/*
 * Holds one row of the InstallExecuteSequence table, made of an action, an optional condition and
 * an optional sequence number, and writes that row to an open MSI database handle through
 * DataHelper.SetData.
 */
using System;
using BusinessLayer.Tables.Misc.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using static DataLayer.DataHelper;

namespace BusinessLayer.Tables.Misc
{
    class InstallExecuteSequenceRecord : RecordBase, IExecuteSequenceRecord
    {
        public InstallExecuteSequenceRecord(Identifier action, Condition condition, int? sequence)
        {
            Action = action;
            Condition = condition;
            Sequence = sequence;
        }

        /// <summary>
        /// Action is the key column of the row, so it must be set before the record is written.
        /// </summary>
        [NotNullable] 
        public Identifier Action { get; set; }

        public Condition Condition { get; set; }

        public int? Sequence { get; set; }

        public override string GetString()
        {
            return "";
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // A null Condition and a missing Sequence are both written as empty strings; the
            // Action field is the only one marked as a key.
            SqlConstructor[] msiRecord =
            {
                new SqlConstructor
                {
                    Field = "Action", IsKey = true, Type = "Str", Value = Action.ToString()
                },
                new SqlConstructor
                {
                    Field = "Condition", IsKey = false, Type = "Str", Value = Condition != null ? Condition.ToString() : string.Empty
                },
                new SqlConstructor
                {
                    Field = "Sequence", IsKey = false, Type = "Num", Value = Sequence.HasValue ? Sequence.ToString() : string.Empty
                }
            };


            // The last argument tells SetData whether this record's PersistAction is UPDATE.
            return DataLayer.DataHelper.SetData(hDatabase, "InstallExecuteSequence", msiRecord, PersistAction == RecordAction.UPDATE);
        }
    }
}
