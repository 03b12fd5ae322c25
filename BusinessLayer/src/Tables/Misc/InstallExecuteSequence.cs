/*
 * Keeps the InstallExecuteSequence table in memory and adds the standard actions that other tables
 * need. Parse loads the rows of a parsed MSI as records marked NoChange. Fill runs one Check
 * method per related table in DB: when that table holds a record marked Add, it passes standard
 * actions to InsertAction, which skips names already present and asks ExecuteSequenceHelper for a
 * sequence number. CheckWriteRemoveIniValues runs last and places RemoveIniValues and
 * WriteIniValues beside anchor actions, using MoveItems to shift records off the chosen number
 * first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Misc.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using MsiDataModel;

namespace BusinessLayer.Tables.Misc
{
    /// <summary>
    /// InstallExecuteSequence table.
    /// </summary>
    internal class InstallExecuteSequence : IdentifierTable<InstallExecuteSequenceRecord>, BusinessLayer.Tables.Interfaces.IParseMsiStrategy, IFillable
    {
        /// <summary>
        /// Action names that CheckWriteRemoveIniValues both looks for among the keys (ignoring
        /// case) and uses as the names of the records it adds.
        /// </summary>
        private static readonly string removeIniValuesActionName = "RemoveIniValues";
        private static readonly string writeIniValuesActionName = "WriteIniValues";

        /// <summary>
        /// Used in the log and performance tags of Fill and in the text of the exception thrown by
        /// Parse.
        /// </summary>
        public override string TableName => "InstallExecuteSequence";

        /// <summary>
        /// Adds a record to the table.
        /// </summary>
        /// <param name="fromName">Name of the standard action.</param>
        /// <param name="fromCondition">Condition of the standard action.</param>
        /// <param name="sequence">Order in the install sequence.</param>
        /// <returns>The identifier that was created to identify the record.</returns>
        public Identifier AddRecord(string fromName, string fromCondition, int? sequence)
        {
            // InsertAction and CheckWriteRemoveIniValues find records by comparing keys with
            // action names, so they depend on the key built here from fromName.
            Identifier id = NewUniqueKey(fromName);
            // A null sequence is stored as is; such records are never matched by MoveItems and
            // cannot serve as anchors in CheckWriteRemoveIniValues.
            InstallExecuteSequenceRecord record = new InstallExecuteSequenceRecord(id, new Condition(fromCondition), sequence);
            Add(id, record);

            return id;
        }

        /// <summary>
        /// Parses the table.
        /// </summary>
        /// <param name="msi">The Msi to parse from.</param>
        public void Parse(MsiParsed msi)
        {
            // A null result means the MSI has no such table, and the method loads nothing and
            // returns normally.
            MsiTable table = msi.Msi.GetTable("installexecutesequence");
            if (table != null)
            {
                foreach (MsiRow row in table.Rows)
                {
                    string action;
                    string condition;
                    int? sequence;

                    // A missing column surfaces as KeyNotFoundException from the row or column
                    // indexer and is rethrown with the file and table name; values that are not
                    // strings become null through the as cast rather than throwing.
                    try
                    {
                        action = row["Action"] as string;
                        condition = row["Condition"] as string;
                        sequence = ParseMsiHelper.GetNullableInteger(row, table.Columns["Sequence"]);
                    }
                    catch (KeyNotFoundException e)
                    {
                        throw new MsiColumnNotFoundException(msi.Msi.FileName, TableName, string.Empty, "Table " + TableName + " does not contains all necessary columns.", e);
                    }

                    // Rows go through AddRecord like new records, so each loaded row gets a key
                    // from NewUniqueKey based on its action name.
                    Identifier id = AddRecord(action, condition, sequence);
                    // Loaded records are marked NoChange so the Check methods never count them as
                    // additions; MoveItems turns NoChange into Change if it renumbers them.
                    this[id].PersistAction = RecordAction.NoChange;
                }
            }
        }

        /// <summary>
        /// Fill this table with data.
        /// </summary>
        public void Fill()
        {
            // The stopwatch times the whole fill, and its elapsed time goes into the completed tag
            // logged at the end.
            Stopwatch theStopWatch = new Stopwatch();
            Logger.Log(LogLevel.LowVerbose, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.OutputInformation,
                string.Format("Processing data for the {0} table", TableName), "", null));
            theStopWatch.Start();

            // Order matters: each action is placed against the records present at that moment,
            // including those added by earlier checks, and an action requested by several checks
            // is added only by the first, since InsertAction skips existing names.
            CheckDirectoryTable();
            CheckFeatureComponentTable();
            CheckServiceControlTable();
            CheckTypeLibTable();
            CheckODBCAttributeTable();
            CheckODBCDataSourceTable();
            CheckODBCDriverTable();
            CheckODBCSourceAttributeTable();
            CheckFontTable();
            CheckRegistryTable();
            CheckAppIdTable();
            CheckClassTable();
            CheckVerbTable();
            CheckExtensionTable();
            CheckProgIdTable();
            CheckMIMETable();
            CheckRemoveIniFileTable();
            CheckIniFileTable();
            CheckShortcutTable();
            CheckEnvironmentTable();
            CheckRemoveFileTable();
            CheckFileTable();
            CheckCreateFolderTable();
            CheckServiceInstallTable();
            CheckIconTable();
            CheckMsiAssemblyTable();
            // Runs after all other checks so that its anchor lookups see actions they may have
            // added, such as UnregisterMIMEInfo from CheckMIMETable or InstallFiles from
            // CheckFileTable.
            CheckWriteRemoveIniValues();

            theStopWatch.Stop();
            Logger.Log(LogLevel.LowVerbose, PerfomanceTag.GetCompletedTag("[FillTable]", theStopWatch.Elapsed, "Table: " + TableName));
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the Directory Tables.
        /// </summary>
        private void CheckDirectoryTable()
        {
            // A null table counts as having nothing to add; only records marked Add trigger the
            // insertion, so a table loaded purely from the MSI changes nothing here.
            if (DB.Directory == null){ return; }

            bool isNeedToAdd = DB.Directory.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                // The directory check adds a single action.
                InsertAction(InstallExecuteSequenceActions.CostFinalizeAction.Instace);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the FeatureComponent Table.
        /// </summary>
        private void CheckFeatureComponentTable()
        {
            if (DB.FeatureComponent == null){return;}

            bool isNeedToAdd = DB.FeatureComponent.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                // The uninstall-side action is inserted first, so the list used to place
                // PublishFeatures already contains UnpublishFeatures.
                InsertAction(InstallExecuteSequenceActions.UnpublishFeaturesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.PublishFeaturesAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the ServiceControl Table.
        /// </summary>
        private void CheckServiceControlTable()
        { 
            if (DB.ServiceControl == null){ return;}

            bool isNeedToAdd = DB.ServiceControl.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                // Three service actions are inserted in this order; each later one is placed with
                // the earlier ones already in Values.
                InsertAction(InstallExecuteSequenceActions.StopServicesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.DeleteServicesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.StartServicesAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the TypeLib Table.
        /// </summary>
        private void CheckTypeLibTable()
        {
            if (DB.TypeLib == null) { return; }

            bool isNeedToAdd = DB.TypeLib.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.UnregisterTypeLibraries.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterTypeLibrariesAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the ODBCAttribute Table.
        /// </summary>
        private void CheckODBCAttributeTable()
        {
            if (DB.ODBCAttribute == null) { return; }

            bool isNeedToAdd = DB.ODBCAttribute.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                // The four ODBC checks request the same pair; after the first one adds them, the
                // other three find the names present and InsertAction returns without change.
                InsertAction(InstallExecuteSequenceActions.RemoveODBCAction.Instance);
                InsertAction(InstallExecuteSequenceActions.InstallODBCAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the ODBCDataSource Table.
        /// </summary>
        private void CheckODBCDataSourceTable()
        {
            if (DB.ODBCDataSource == null) { return; }

            bool isNeedToAdd = DB.ODBCDataSource.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.RemoveODBCAction.Instance);
                InsertAction(InstallExecuteSequenceActions.InstallODBCAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the ODBCDriver Table.
        /// </summary>
        private void CheckODBCDriverTable()
        {
            if (DB.ODBCDriver == null) { return; }

            bool isNeedToAdd = DB.ODBCDriver.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.RemoveODBCAction.Instance);
                InsertAction(InstallExecuteSequenceActions.InstallODBCAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the ODBCSourceAttribute Table.
        /// </summary>
        private void CheckODBCSourceAttributeTable()
        {
            if (DB.ODBCSourceAttribute == null) { return; }

            bool isNeedToAdd = DB.ODBCSourceAttribute.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.RemoveODBCAction.Instance);
                InsertAction(InstallExecuteSequenceActions.InstallODBCAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the Font Table.
        /// </summary>
        private void CheckFontTable()
        {
            if (DB.Font == null) { return; }

            bool isNeedToAdd = DB.Font.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.UnregisterFontsAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterFontsAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the Registry Table.
        /// </summary>
        private void CheckRegistryTable()
        {
            if (DB.Registry == null) { return; }

            bool isNeedToAdd = DB.Registry.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.RemoveRegistryValuesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.WriteRegistryValuesAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the AppId Table.
        /// </summary>
        private void CheckAppIdTable()
        {
            if (DB.AppId == null) { return; }

            bool isNeedToAdd = DB.AppId.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                // AppId and Class share this pair, so whichever check runs first adds it.
                InsertAction(InstallExecuteSequenceActions.UnregisterClassInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterClassInfoAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the Class Table.
        /// </summary>
        private void CheckClassTable()
        {
            if (DB.Class == null) { return; }

            bool isNeedToAdd = DB.Class.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.UnregisterClassInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterClassInfoAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the Verb Table.
        /// </summary>
        private void CheckVerbTable()
        {
            if (DB.Verb == null) { return; }

            bool isNeedToAdd = DB.Verb.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                // Verb and Extension share this pair of extension actions.
                InsertAction(InstallExecuteSequenceActions.UnregisterExtensionInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterExtensionInfoAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the Extension Table.
        /// </summary>
        private void CheckExtensionTable()
        {
            if (DB.Extension == null) { return; }

            bool isNeedToAdd = DB.Extension.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.UnregisterExtensionInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterExtensionInfoAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the ProgId Table.
        /// </summary>
        private void CheckProgIdTable()
        {
            if (DB.ProgId == null) { return; }

            bool isNeedToAdd = DB.ProgId.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.UnregisterProgIdInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterProgIdInfoAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the MIME Table.
        /// </summary>
        private void CheckMIMETable()
        {
            if (DB.MIME == null) { return; }

            bool isNeedToAdd = DB.MIME.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.UnregisterMIMEInfoAction.Instance);
                InsertAction(InstallExecuteSequenceActions.RegisterMIMEInfoAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the RemoveIniFile Table.
        /// </summary>
        private void CheckRemoveIniFileTable()
        {
            if (DB.RemoveIniFile == null) { return; }

            bool isNeedToAdd = DB.RemoveIniFile.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                // RemoveIniFile needs only the removal action, while CheckIniFileTable below adds
                // both the removal and the write action.
                InsertAction(InstallExecuteSequenceActions.RemoveIniValuesAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the IniFile Table.
        /// </summary>
        private void CheckIniFileTable()
        {
            if (DB.IniFile == null) { return; }

            bool isNeedToAdd = DB.IniFile.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.RemoveIniValuesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.WriteIniValuesAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the Shortcut Table.
        /// </summary>
        private void CheckShortcutTable()
        {
            if (DB.Shortcut == null) { return; }

            bool isNeedToAdd = DB.Shortcut.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.RemoveShortcutsAction.Instance);
                InsertAction(InstallExecuteSequenceActions.CreateShortcutsAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the Environment Table.
        /// </summary>
        private void CheckEnvironmentTable()
        {
            if (DB.Environment == null) { return; }

            bool isNeedToAdd = DB.Environment.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.RemoveEnvironmentStringsAction.Instance);
                InsertAction(InstallExecuteSequenceActions.WriteEnvironmentStringsAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the RemoveFile Table.
        /// </summary>
        private void CheckRemoveFileTable()
        {
            if (DB.RemoveFile == null) { return; }

            bool isNeedToAdd = DB.RemoveFile.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                // RemoveFile needs only RemoveFiles; CheckFileTable adds RemoveFiles together with
                // InstallFiles.
                InsertAction(InstallExecuteSequenceActions.RemoveFilesAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the File Table.
        /// </summary>
        private void CheckFileTable()
        {
            if (DB.File == null) { return; }

            bool isNeedToAdd = DB.File.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.RemoveFilesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.InstallFilesAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the CreateFolder Table.
        /// </summary>
        private void CheckCreateFolderTable()
        {
            if (DB.CreateFolder == null) { return; }

            bool isNeedToAdd = DB.CreateFolder.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                InsertAction(InstallExecuteSequenceActions.RemoveFoldersAction.Instance);
                InsertAction(InstallExecuteSequenceActions.CreateFoldersAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the ServiceInstall Table.
        /// </summary>
        private void CheckServiceInstallTable()
        {
            if (DB.ServiceInstall == null) { return; }

            bool isNeedToAdd = DB.ServiceInstall.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                // Unlike ServiceControl, ServiceInstall adds a single action.
                InsertAction(InstallExecuteSequenceActions.InstallServicesAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the Icon Table.
        /// </summary>
        private void CheckIconTable()
        {
            if (DB.Icon == null) { return; }

            bool isNeedToAdd = DB.Icon.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isNeedToAdd)
            {
                // New Icon records lead to PublishProduct being inserted.
                InsertAction(InstallExecuteSequenceActions.PublishProductAction.Instance);
            }
        }

        /// <summary>
        /// Validate InstallExecuteSequence actions which refer to the MsiAssembly and MsiAssemblyName Tables.
        /// </summary>
        private void CheckMsiAssemblyTable()
        {
            // The null test is folded into the && so a missing table counts as no additions; an
            // addition in either of the two tables triggers the pair.
            bool isMsiAssemblyNeedToAdd = DB.MsiAssembly != null && DB.MsiAssembly.Values.Any(item => item.PersistAction == RecordAction.Add);
            bool isMsiAssemblyNameNeedToAdd = DB.MsiAssemblyName != null && DB.MsiAssemblyName.Values.Any(item => item.PersistAction == RecordAction.Add);
            if (isMsiAssemblyNeedToAdd || isMsiAssemblyNameNeedToAdd)
            {
                // Here the publish action is inserted before its unpublish counterpart, the
                // reverse of the other pairs.
                InsertAction(InstallExecuteSequenceActions.MsiPublishAssembliesAction.Instance);
                InsertAction(InstallExecuteSequenceActions.MsiUnpublishAssembliesAction.Instance);
            }
        }

        /// <summary>
        /// Ensures RemoveIniValues and WriteIniValues exist, matched by key ignoring case.
        /// RemoveIniValues goes just after UnregisterMIMEInfo, or just before InstallFiles when
        /// that anchor is missing or has no sequence; WriteIniValues goes just after
        /// WriteRegistryValues, or else just after InstallFiles. When neither anchor has a
        /// sequence, a warning is logged and that action is not added.
        /// </summary>
        private void CheckWriteRemoveIniValues()
        {
           if (!Keys.Any(key => key.ToString().Equals(removeIniValuesActionName, StringComparison.InvariantCultureIgnoreCase)))
            {
                // FirstOrDefault takes the first match in Values order if several records carry
                // this action name.
                InstallExecuteSequenceRecord pointInstallExecuteSequence = Values.FirstOrDefault(item => item.Action.ToString().Equals("UnregisterMIMEInfo", StringComparison.InvariantCultureIgnoreCase));
                if (pointInstallExecuteSequence == null || !pointInstallExecuteSequence.Sequence.HasValue)
                {
                    pointInstallExecuteSequence = Values.FirstOrDefault(item => item.Action.ToString().Equals("InstallFiles", StringComparison.InvariantCultureIgnoreCase));
                    if (pointInstallExecuteSequence == null || !pointInstallExecuteSequence.Sequence.HasValue)
                    {
                        Logger.Log(LogLevel.Warn, Messages.GetText("SequenceNumberForStandartActionsNotFound"));
                    }
                    else
                    {
                        // Example: InstallFiles at 4000 gives target 3999; MoveItems pushes
                        // records at 3999 to 3998 (cascading to lower numbers) and RemoveIniValues
                        // takes 3999.
                        int targetSeqValue = pointInstallExecuteSequence.Sequence.Value - 1;
                        MoveItems(targetSeqValue, false);
                        AddRecord(removeIniValuesActionName, string.Empty, targetSeqValue);
                    }
                }
                else
                {
                    // Example: UnregisterMIMEInfo at 3100 gives target 3101; records at 3101 move
                    // to 3102, those at 3102 to 3103 and so on, then RemoveIniValues takes 3101.
                    int targetSeqValue = pointInstallExecuteSequence.Sequence.Value + 1;
                    MoveItems(targetSeqValue, true);
                    AddRecord(removeIniValuesActionName, string.Empty, targetSeqValue);
                }
            }

            if (!Keys.Any(key => key.ToString().Equals(writeIniValuesActionName, StringComparison.InvariantCultureIgnoreCase)))
            {
                InstallExecuteSequenceRecord pointInstallExecuteSequence = Values.FirstOrDefault(item => item.Action.ToString().Equals("WriteRegistryValues", StringComparison.InvariantCultureIgnoreCase));
                if (pointInstallExecuteSequence == null || !pointInstallExecuteSequence.Sequence.HasValue)
                {
                    pointInstallExecuteSequence = Values.FirstOrDefault(item => item.Action.ToString().Equals("InstallFiles", StringComparison.InvariantCultureIgnoreCase));
                    if (pointInstallExecuteSequence == null || !pointInstallExecuteSequence.Sequence.HasValue)
                    {
                        Logger.Log(LogLevel.Warn, Messages.GetText("SequenceNumberForStandartActionsNotFound"));
                        // This return ends only the WriteIniValues part, since RemoveIniValues has
                        // already been handled above.
                        return;
                    }
                }

                // Reached with either anchor; with the InstallFiles fallback WriteIniValues lands
                // just after InstallFiles, whereas RemoveIniValues lands just before it.
                int targetSeqValue = pointInstallExecuteSequence.Sequence.Value + 1;
                MoveItems(targetSeqValue, true);
                AddRecord(writeIniValuesActionName, string.Empty, targetSeqValue);
            }
        }

        /// <summary>
        /// Frees a sequence number by shifting every record on it one step (up when isdown is true,
        /// down otherwise); records on the next number are then shifted too, and the cascade stops
        /// at the first number nobody holds. Example: A at 100, B at 101, C at 103, MoveItems(100,
        /// true) moves A to 101 and B to 102, leaving C alone. It reads DB.InstallExecuteSequence.
        /// </summary>
        public void MoveItems(int targetSequenceNumberToMove, bool isdown)
        {
            // Records without a sequence never match and are never moved.
            List<InstallExecuteSequenceRecord> itemsToMove =
                DB.InstallExecuteSequence.Values.Where(sequenceRecord => sequenceRecord.Sequence.HasValue && sequenceRecord.Sequence.Value == targetSequenceNumberToMove)
                                                .ToList();

            int currentSequenceValue = targetSequenceNumberToMove;
            int step;
            Func<int, bool> validationFunctor;
            if (isdown)
            {
                step = 1;
                // The upper bound stops before int.MaxValue, so currentSequenceValue never reaches
                // it and adding the step cannot overflow.
                validationFunctor = sequenceValueToCheck => sequenceValueToCheck < int.MaxValue;
            }
            else
            {
                step = -1;
                // Moving down stops before a negative number; at 0 the loop breaks and the records
                // there keep their number.
                validationFunctor = sequenceValueToCheck => sequenceValueToCheck >=0;
            }

            while(itemsToMove.Any())
            {
                int nextStepSequenceValue = currentSequenceValue + step;
                // When the bound is hit, the records still in itemsToMove keep their current
                // number and the cascade ends there.
                if (!validationFunctor.Invoke(nextStepSequenceValue))
                {
                    break;
                }

                // Clashing records are collected before the current ones are renumbered; otherwise
                // the records just moved would match nextStepSequenceValue and be pushed again on
                // every step.
                List<InstallExecuteSequenceRecord> clashedItems =
                    DB.InstallExecuteSequence.Values.Where(sequenceRecord => sequenceRecord.Sequence.HasValue && sequenceRecord.Sequence.Value == nextStepSequenceValue)
                                                    .ToList();

                foreach (InstallExecuteSequenceRecord sequenceRecord in itemsToMove)
                {
                    sequenceRecord.Sequence = nextStepSequenceValue;
                    // Only NoChange becomes Change; records in any other state, such as those just
                    // added, keep their PersistAction.
                    if (sequenceRecord.PersistAction == RecordAction.NoChange)
                    {
                        sequenceRecord.PersistAction = RecordAction.Change;
                    }
                }

                itemsToMove = clashedItems;
                currentSequenceValue = nextStepSequenceValue;
            }
        }

        /// <summary>
        /// Inserts the a standard action to the a specific sequence number.
        /// </summary>
        private void InsertAction(ActionBase action)
        {
            // The action name is used directly as the key, so an action already present under that
            // name is left untouched and repeated requests from several Check methods add it only
            // once.
            if (ContainsKey((Identifier)action.Name))
            {
                return;
            }

            // The helper gets a copy of the current records and returns the number for the action;
            // when it returns null the action is not added and nothing is logged.
            int? actionSequence = ExecuteSequenceHelper.SequenceOfInsertedAction(new List<IExecuteSequenceRecord>(Values), action);
            if (actionSequence.HasValue)
            {
                AddRecord(action.Name, action.Condition, actionSequence.Value);
            }
        }
    }
}
