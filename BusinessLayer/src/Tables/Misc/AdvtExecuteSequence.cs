/*
 * Holds the AdvtExecuteSequence table of an MSI model, where each row pairs an action identifier
 * with an optional condition and a nullable sequence number. Parse loads the existing rows from a
 * parsed MSI and marks them Persistent, and AddRecord creates further rows. Fill runs afterwards:
 * if the MsiAssembly or MsiAssemblyName tables hold New records, it inserts the publish-assemblies
 * action at a sequence computed from the current rows. It skips that insert if the table already
 * has a key equal to the action's name. Each record writes itself to an MSI database handle with
 * Action as the key column.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.Events;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Misc.AdvtExecuteSequenceActions;
using BusinessLayer.Tables.Misc.Interfaces;
using BusinessLayer.Tables.NET;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using MsiDataModel;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace BusinessLayer.Tables.Misc
{
    class AdvtExecuteSequence : IdentifierTable<AdvtExecuteSequenceRecord>, IParseMsiStrategy, IFillable
    {
        public override string TableName
        {
            get { return "AdvtExecuteSequence"; }
        }

        /// <summary>
        /// The key comes from NewUniqueKey(fromName), so callers should use the returned identifier
        /// rather than assume it equals fromName.
        /// </summary>
        public Identifier AddRecord(string fromName, string fromCondition, int? sequence)
        {
            var key = NewUniqueKey(fromName);

            var record = new AdvtExecuteSequenceRecord(key, 
                new Condition(fromCondition),
                sequence);

            Add(key, record);

            return key;
        }

        public void Parse(MsiParsed msi)
        {
            // If the parsed MSI has no such table, nothing is loaded and no error is raised.
            MsiTable table = msi.Msi.GetTable("advtexecutesequence");

            if (table == null)
                return; 

            foreach (var row in table.Rows)
            {
                string action, condition;
                int? sequence;

                // A missing Action, Condition or Sequence column shows up as KeyNotFoundException
                // and is rethrown as MsiColumnNotFoundException with the file and table names.
                // Values that are not strings become null through the as-casts.
                try
                {
                    action = row["Action"] as string;
                    condition = row["Condition"] as string;
                    sequence = ParseMsiHelper.GetNullableInteger(row, table.Columns["Sequence"]);
                }
                catch (KeyNotFoundException ex)
                {
                    throw new MsiColumnNotFoundException(msi.Msi.FileName, TableName, string.Empty, string.Format("Table {0} does not contains all necessary columns.", TableName), ex);
                }

                var key = AddRecord(action, condition, sequence);
                // Rows read from the file are marked Persistent here, while rows added through
                // InsertAction are not given this mark.
                this[key].PersistAction = RecordAction.Persistent;
            }
        }

        public void Fill()
        {
            // The stopwatch times only the assembly check, and the timing goes into the
            // performance start and completed log tags.
            var stopwatch = new Stopwatch();
            Logger.Log(LogLevel.Perfomance, Common.Constants.PerfomanceTag.GetStartTag("[FillTable]", $"Table: {TableName}"));
            Messenger.Default.Send(new CreateMsiLogEvent(CreateMsiLogEvent.LogType.Basic, $"Processing data for the {TableName} table"));
            stopwatch.Start();

            CheckMsiAssemblyTable();

            stopwatch.Stop();
            Logger.Log(LogLevel.Perfomance, Common.Constants.PerfomanceTag.GetCompletedTag("[FillTable]", stopwatch.Elapsed, $"Table: {TableName}"));
        }

        private void CheckMsiAssemblyTable()
        {
            // Null checks make an absent MsiAssembly or MsiAssemblyName table count as having no
            // New records.
            if ((DB.MsiAssembly != null && DB.MsiAssembly.Values.Any(item => item.PersistAction == RecordAction.New))
                || (DB.MsiAssemblyName != null && DB.MsiAssemblyName.Values.Any(item => item.PersistAction == RecordAction.New)))
            {
                InsertAction(MsiPublishAssembliesAction.Instance);
            }
        }

        private void InsertAction(ActionBase action)
        {
            // Returning when the action is already present keeps repeated Fill calls from adding
            // duplicate rows.
            if (ContainsKey(action.Name))
            {
                return;
            }

            // The sequence is computed from a snapshot of the current rows. When the helper yields
            // no value, the action is not inserted at all.
            int? insertSequence = ExecuteSequenceHelper.SequenceOfInsertedAction(this.Values.ToList<IExecuteSequenceRecord>(), action);

            if (insertSequence.HasValue)
            {
                this.AddRecord(action.Name, action.Condition, insertSequence);
            }
        }
    }

    public class AdvtExecuteSequenceRecord : RecordBase, IExecuteSequenceRecord
    {
        public AdvtExecuteSequenceRecord(Identifier action, Condition condition, int? sequence)
        {
            Action = action;
            Condition = condition;
            Sequence = sequence;
        }

        [NotNullable]
        public Identifier Action { get; set; }
        public Condition Condition { get; set; }
        public int? Sequence { get; set; }

        public override String GetString()
        {
            return "";
        }

        public override VALVINEX.Common.MsiDllWrapper.MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // A null Condition and a null Sequence are both written as empty strings.
            var sqlConstructors = new DataHelper.SqlConstructor[]
            {
                new DataHelper.SqlConstructor { Field = "Action", IsKey = true, Type = "Str", Value = Action.ToString()},
                new DataHelper.SqlConstructor { Field = "Condition", IsKey = false, Type = "Str", Value = (Condition != null) ? Condition.ToString() : string.Empty},
                new DataHelper.SqlConstructor { Field = "Sequence", IsKey = false, Type = "Num", Value = Sequence.HasValue ? Sequence.ToString() : string.Empty}
            };
            return DataHelper.SetData(hDatabase, "AdvtExecuteSequence", sqlConstructors);
        }
    }
}
