/*
 * Keeps the ODBCDriver table in step with the registry. Parse loads the rows already in the
 * package. Fill then walks HKLM values under software\odbc\odbcinst.ini. For each driver subkey it
 * either updates the row whose Description matches or, when the add option is on, builds a new row
 * from the subkey's Driver and Setup values. Each registry value that is turned into or merged
 * into a row is flagged ToRemove on its registry record, and attribute rows are handled through
 * DB.ODBCAttribute after a driver is added or updated, or when one is deleted. Fill only finds
 * existing drivers among rows already stored in the table, such as those Parse loads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using MsiDataModel;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using RegistryRecord = BusinessLayer.Tables.Registry.RegistryRecord;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Rows are keyed by the Driver identifier, but the lookups by driver name in Fill and
    /// DeleteODBCDriver go through Description instead.
    /// </summary>
    internal class ODBCDriver : IdentifierTable<ODBCDriverRecord>, IFillable, IParseMsiStrategy
    {
        public override string TableName
        {
            get { return "ODBCDriver"; }
        }

        /// <summary>
        /// Walks the registry one value at a time, so a driver subkey holding several values is
        /// visited once per value; the profile log lines bracket the whole pass.
        /// </summary>
        public void Fill()
        {
            var stopwatch = new Stopwatch();
            Logger.Log(LogLevel.Profile, PerfomanceTag.GetStartTag("[FillTable]",
                "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Info,
                "Processing data for the " + TableName + " table"));
            stopwatch.Start();
            // Only the HKLM root is considered; the prefix test is case-insensitive.
            foreach (var reg in DB.Registry.Values.Where(
                reg => reg.Root == VALVINEX.Common.MsiDllWrapper.RegistryRoots.HKLM &&
                       reg.Key.ToString().StartsWith("software\\odbc\\odbcinst.ini\\", StringComparison.InvariantCultureIgnoreCase)))
            {
                // The prefix "software\odbc\odbcinst.ini\" is 27 characters long, so for the key
                // "software\odbc\odbcinst.ini\My Driver" this leaves "My Driver".
                var driverName = reg.Key.ToString().Substring(27);
                // The driver name is matched against Description case-insensitively, so "my
                // driver" and "My Driver" find the same row.
                var record = Values.FirstOrDefault(item => item.Description.Equals(driverName, StringComparison.InvariantCultureIgnoreCase));
                // An existing row is only updated when the update option is on; with that option
                // off, control falls to the add branch, where AddRecord returns early if its key
                // is already present.
                if (record != null && DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                {
                    UpdateDataSource(record, reg);
                }
                else if (DB.IsOptionApplied(TransformUpdate.AddRegistry))
                {
                    // Once the first value of a subkey adds a row, that row's Description equals
                    // the driver name, so later values of the same subkey take the update branch
                    // when the update option is on.
                    AddRecord(driverName);
                }
            }
            stopwatch.Stop();
            Logger.Log(LogLevel.Profile, PerfomanceTag.GetCompletedTag("[FillTable]", stopwatch.Elapsed,
                "Table: " + TableName));
        }

        /// <summary>
        /// Adds new ODBCDriver record if there is a maping in the registry
        /// </summary>
        /// <param name="driverName">Driver name</param>
        public void AddRecord(string driverName)
        {
            // Any exception is logged at the catch below and not rethrown, so Fill goes on with
            // the next registry value.
            try
            {
                var key = new Identifier(driverName, false);
                // Starting component; it is replaced only when a Driver value is found.
                var component_ = new Identifier(string.Empty, false);
                var file_Id = string.Empty;
                var file_SetupId = string.Empty;
                Identifier file = null;
                Identifier file_Setup = null;
                // A row already stored under this key is left untouched and nothing else happens.
                if(ContainsKey(key)) return;
                // Collects the values directly under the driver's own subkey; the key must match
                // exactly, so values of deeper subkeys are not included.
                var regList = DB.Registry.Values.Where(reg => reg.Root == VALVINEX.Common.MsiDllWrapper.RegistryRoots.HKLM &&
                                                              reg.Key.ToString().Equals("software\\odbc\\odbcinst.ini\\" + driverName, StringComparison.InvariantCultureIgnoreCase)).ToList();
                // A row is only built when the subkey has a Driver value, compared
                // case-insensitively.
                if (regList.Any(reg => reg.Name.ToString().Equals("driver", StringComparison.InvariantCultureIgnoreCase)))
                {
                    foreach (var reg in regList)
                    {
                        var name = reg.Name.ToString();
                        var value = reg.Value.ToString();
                        if (name.Equals("driver", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The component of the new row comes from the registry record that
                            // holds the Driver value.
                            component_ = reg.Component_;
                            if (value.StartsWith("[#"))
                            {
                                // Takes the text between "[#" and the first "]"; e.g. "[#drv.dll]"
                                // gives "drv.dll". File ids are compared as written.
                                file_Id = value.Substring(2, value.IndexOf(']')-2);
                            }
                        }
                        else
                        {
                            // The "setup" value names the driver's setup file.
                            if (name.Equals("setup", StringComparison.InvariantCultureIgnoreCase) && value.StartsWith("[#"))
                            {
                                file_SetupId = value.Substring(2, value.IndexOf(']') - 2);
                            }
                        }
                    }
                    // Proceeds only if the Driver value's component differs from the empty
                    // identifier used as the starting value.
                    if (component_ != new Identifier(string.Empty, false))
                    {
                        var fileFound = false;
                        // The driver file must belong to the same component, and its id must equal
                        // the parsed id with an ordinal comparison. The first match wins, and if
                        // there is no match no row is added and the registry values stay as they
                        // are.
                        foreach (var record in DB.File.Values.Where(
                        record => record.Component_ == component_ && record.File.ToString() == file_Id))
                        {
                            file = record.File;
                            fileFound = true;
                            break;
                        }
                        if (fileFound)
                        {
                            if (!string.IsNullOrEmpty(file_SetupId))
                            {
                                // The setup file may belong to any component; if none matches,
                                // file_Setup stays null, which the ODBCDriverRecord constructor
                                // accepts.
                                foreach (var record in DB.File.Values.Where(
                                    record => record.File.ToString() == file_SetupId))
                                {
                                    file_Setup = record.File;
                                    break;
                                }
                            }
                            // Description is set to the driver name, which is what Fill and
                            // DeleteODBCDriver later match on.
                            var newRecord = new ODBCDriverRecord(key, component_, driverName, file, file_Setup);
                            this[key]  = newRecord;
                            // The values under the driver key now stand in the new row.
                            regList.ForEach(reg => reg.ToRemove = true);
                            // Also drops the matching entry under the "odbc drivers" list key once
                            // the row exists.
                            RemoveRegistryGarbage(driverName);
                            // Passes the driver name on so its attribute rows are added or updated
                            // after the driver row is in place.
                            DB.ODBCAttribute.AddOrUpdateRecord(driverName);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The log text carries the message, the driver name and the stack trace on
                // separate lines.
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error,
                    $"{exception.Message}\n{driverName}\n{exception.StackTrace}\n"));
            }
        }

        /// <summary>
        /// Returns false only when no row has this Description. A found row returns true even when
        /// the update option is off, and in that case nothing is marked.
        /// </summary>
        public bool DeleteODBCDriver(string driverName)
        {
            var record = Values.FirstOrDefault(item => item.Description.Equals(driverName, StringComparison.InvariantCultureIgnoreCase));
            if (record == null) return false;
            if (!DB.IsOptionApplied(TransformUpdate.UpdateRegistry)) return true;
            record.PersistAction = RecordAction.Delete;
            // Attribute rows are marked through the row's Driver identifier, not through its
            // Description.
            DB.ODBCAttribute.DeleteAttributes(record.Driver);
            return true;
        }

        public void Parse(MsiParsed msi)
        {
            // If the package has no ODBCDriver table, nothing is loaded.
            var table = msi.Msi.GetTable("odbcdriver");

            if (table != null)
            {
                foreach (MsiRow row in table.Rows)
                {
                    string driverName;
                    string componentId;
                    string description;
                    string file_;
                    string file_Setup;
                    try
                    {
                        // The as casts yield null for a cell that is not a string; only a missing
                        // column raises KeyNotFoundException, which is rethrown as
                        // MsiColumnNotFoundException.
                        driverName = row["Driver"] as string;
                        componentId = row["Component_"] as string;
                        description = row["Description"] as string;
                        file_ = row["File_"] as string;
                        file_Setup = row["File_Setup"] as string;
                    }
                    catch (KeyNotFoundException exception)
                    {
                        throw new Exceptions.MsiColumnNotFoundException(msi.Msi.FileName, "ODBCDriver", string.Empty,
                            "Table ODBCDriver does not contains all necessary columns.", exception);
                    }
                    var driverId = new Identifier(driverName, true);
                    // Loaded rows are tagged Original; UpdateDataSourceFile later moves a changed
                    // row to Update.
                    var rec = new ODBCDriverRecord(driverId, new Identifier(componentId, false), description, new Identifier(file_, false), new Identifier(file_Setup, false))
                    {
                        PersistAction = RecordAction.Original
                    };
                    // A later row with the same Driver identifier overwrites an earlier one.
                    this[driverId] = rec;
                }
            }
        }

        /// <summary>
        /// Looks for the first registry value named after the driver under "odbc drivers" whose
        /// data is exactly "Installed" (case-sensitive) and flags it for removal. The root is not
        /// checked here.
        /// </summary>
        private void RemoveRegistryGarbage(string driverName)
        {
            var record = DB.Registry.Values.FirstOrDefault(
                item => item.Key.ToString().Equals("software\\odbc\\odbcinst.ini\\odbc drivers",StringComparison.OrdinalIgnoreCase) &&
                        item.Name.ToString().Equals(driverName, StringComparison.OrdinalIgnoreCase) &&
                        item.Value.ToString().Equals("Installed"));
            if (record != null)
            {
                record.ToRemove = true;
            }
        }

        #region Update DataSource Methods

        /// <summary>
        /// Called once per registry value of the driver's subkey. Each of the two file checks acts
        /// only on a value named Driver or Setup respectively, so at most one of them changes
        /// anything per call, while the attribute refresh runs on every call.
        /// </summary>
        private void UpdateDataSource(ODBCDriverRecord record, RegistryRecord registry)
        {
            UpdateDataSourceFile(record, registry);
            UpdateDataSourceFile(record, registry, true);
            UpdateDataSourceAttributes(record);
        }

        /// <summary>
        /// updateSetup chooses between the Setup value and File_Setup column and the Driver value
        /// and File_ column.
        /// </summary>
        private void UpdateDataSourceFile(ODBCDriverRecord record, RegistryRecord registry, bool updateSetup = false)
        {
            if (registry.Name.ToString().Equals(updateSetup ? "Setup" : "Driver",
                StringComparison.InvariantCultureIgnoreCase))
            {
                var value = registry.Value.ToString();
                // Values that are not "[#...]" file references return here before ToRemove is set,
                // so they stay in the registry table.
                if (!value.StartsWith("[#")) return;
                // Trim removes any of '[', '#' and ']' from both ends; for example, "[#drv.dll]"
                // becomes "drv.dll".
                value = value.Trim("[#]".ToCharArray());
                var fileId = new Identifier(value, false);
                // File rows already marked for deletion are ignored.
                var fileRec = DB.File.Values.FirstOrDefault(item => item.File == fileId && item.PersistAction != RecordAction.Delete);
                if (fileRec != null)
                {
                    // When the row already points at this file, neither the row nor the file is
                    // changed.
                    if ((updateSetup ? record.File_Setup : record.File_) != fileRec.File)
                    {
                        if (updateSetup)
                        {
                            record.File_Setup = fileId;
                        }
                        else
                        {
                            record.File_ = fileId;
                        }
                        // A FileName holding "|" is cut down to its short part. A file row still
                        // in its Original state is moved to Update and marked IsNotInCab, while
                        // rows in any other state keep their action.
                        if (fileRec.FileName.ToString().Contains("|"))
                        {
                            fileRec.FileName = new Filename(fileRec.FileName.Short, false);
                            if (fileRec.PersistAction == RecordAction.Original)
                            {
                                fileRec.PersistAction = RecordAction.Update;
                                fileRec.IsNotInCab = true;
                            }
                        }
                        record.PersistAction = RecordAction.Update;
                    }
                }
                // Reached whenever the name matched and the value is a file reference, even if no
                // file row was found, so the registry value is dropped in both cases.
                registry.ToRemove = true;
            }
        }

        private void UpdateDataSourceAttributes(ODBCDriverRecord record)
        {
            // Passes the row's Description, which is the driver name, not its Driver identifier.
            DB.ODBCAttribute.AddOrUpdateRecord(record.Description);
        }

        #endregion
    }
}
