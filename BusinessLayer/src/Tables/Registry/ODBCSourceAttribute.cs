/*
 * Maintains the ODBCSourceAttribute table, whose rows are keyed by a data source identifier plus
 * an attribute name. Parse loads the rows already in the package. AddOrUpdateRecord turns registry
 * values created under software\odbc\odbc.ini\<name> into attribute rows of the ODBCDataSource
 * entry with that Description. It updates matching rows and adds new ones according to the
 * registry options, and flags each consumed registry value ToRemove. The DeleteAttribute methods
 * mark rows for deletion either by data source identifier or, for one overload, by data source
 * Description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MsiDataModel;
using RegistryRecord = BusinessLayer.Tables.Registry.RegistryRecord;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Rows are stored under an ODBCSourceAttributeKey built from the data source identifier and
    /// the attribute name.
    /// </summary>
    internal class ODBCSourceAttribute : TableBase<ODBCSourceAttributeKey, ODBCSourceAttributeRecord, ODBCSourceAttributeIdentifierFactory>, IParseMsiStrategy
    {
        public override string TableName
        {
            get { return "ODBCSourceAttribute"; }
        }

        /// <summary>
        /// Adds new ODBC DataSource if there is a maping in the registry
        /// </summary>
        /// <param name="dataSourceName">DataSourceName</param>
        public void AddOrUpdateRecord(string dataSourceName)
        {
            // An exception is logged at the catch below and ends the whole scan; registry values
            // handled before it keep the flags already set.
            try
            {
                foreach (var regItem in DB.Registry)
                {
                    var key = regItem.Value.Key.ToString();
                    // Only HKCU and HKLM values are considered.
                    if (regItem.Value.Root == VALVINEX.Common.MsiDllWrapper.RegistryRoots.HKCU ||
                        regItem.Value.Root == VALVINEX.Common.MsiDllWrapper.RegistryRoots.HKLM)
                    {
                        // Only registry rows with PersistAction Create are taken, so values loaded
                        // from the package are left alone.
                        if (key.Equals("software\\odbc\\odbc.ini\\" + dataSourceName, StringComparison.InvariantCultureIgnoreCase) &&
                            regItem.Value.PersistAction == RecordAction.Create)
                        {
                            var keyName = regItem.Value.Name.ToString();
                            var value = regItem.Value.Value.ToString();
                            // The data source is found by Description, case-insensitively, and
                            // must not be marked for deletion.
                            var existingDataSource =
                                DB.ODBCDataSource.Values.FirstOrDefault(
                                    item =>
                                        item.PersistAction != RecordAction.Delete &&
                                        item.Description.Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase));
                            if (existingDataSource != null)
                            {
                                // An existing attribute row matches when its data source
                                // identifier text and its attribute name both equal the registry
                                // ones, case-insensitively.
                                var record = Values.FirstOrDefault(
                                    item =>
                                        item.DataSource_.ToString().Equals(existingDataSource.DataSource.ToString(), StringComparison.InvariantCultureIgnoreCase) &&
                                        item.Attribute.Equals(keyName, StringComparison.InvariantCultureIgnoreCase));
                                // For example, with data source "Sales" and a created value
                                // "Server" = "db1", an existing (Sales, Server) row holding "db0"
                                // is set to "db1" and marked Update when the update option is on.
                                if (record != null)
                                {
                                    if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                                    {
                                        UpdateRecord(record, value);
                                    }
                                    // The registry value is dropped even when the update option is
                                    // off, and the stored attribute value is then kept unchanged.
                                    regItem.Value.ToRemove = true;
                                    continue;
                                }
                            }
                            // With the add option off, unmatched values are dropped without
                            // becoming attribute rows.
                            if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
                            {
                                regItem.Value.ToRemove = true;
                            }
                            // Dont remove registry file name if: 1. Option for this was sent, 2. Record was not added
                            else if (AddRecord(dataSourceName, keyName, value))
                            {
                                regItem.Value.ToRemove = true;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The log text carries the message, the data source name and the stack trace on
                // separate lines.
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error,
                    $"{exception.Message}\n{dataSourceName}\n{exception.StackTrace}\n"));
            }
        }

        public void Parse(MsiParsed msi)
        {
            // If the package has no ODBCSourceAttribute table, nothing is loaded.
            var table = msi.Msi.GetTable("odbcsourceattribute");

            if (table != null)
            {
                foreach (MsiRow row in table.Rows)
                {
                    string dataSourceName;
                    string attribute;
                    string value;
                    try
                    {
                        dataSourceName = row["DataSource_"] as string;
                        attribute = row["Attribute"] as string;
                        value = row["Value"] as string;
                    }
                    catch (KeyNotFoundException exception)
                    {
                        throw new Exceptions.MsiColumnNotFoundException(msi.Msi.FileName, "ODBCSourceAttribute", string.Empty,
                            "Table ODBCSourceAttribute does not contains all necessary columns.", exception);
                    }
                    // The data source identifier is shared by the key and the row.
                    var dataSourceId = new Identifier(dataSourceName, true);
                    var key = new ODBCSourceAttributeKey(dataSourceId, attribute);
                    // The raw value is wrapped as Formatted, and loaded rows are tagged Original.
                    var rec = new ODBCSourceAttributeRecord(dataSourceId, attribute, new Formatted(value))
                    {
                        PersistAction = RecordAction.Original
                    };
                    // A later row with the same data source and attribute overwrites an earlier
                    // one.
                    this[key] = rec;
                }
            }
        }
        /// <summary>
        /// Sets PersistAction = Delete for multiple ODBCSourceAttribute records
        /// </summary>
        /// <param name="dataSourceId">ODBCSourceAttribute.DataSource_ . In other words it is Id of parent record in ODBCDataSource table</param>
        public void DeleteAttributes(Identifier dataSourceId)
        {
            // Every attribute row of the data source is marked, whether or not the update option
            // is on, unlike DeleteAttribute.
            foreach (var record in Values.Where(item => item.DataSource_ == dataSourceId))
            {
                record.PersistAction = RecordAction.Delete;
            }
        }
        /// <summary>
        /// Deleted insivudual attribute record
        /// </summary>
        /// <param name="dataSourceId">Datasource identifier in ODBCDatasource table</param>
        /// <param name="attribute">Attribute name e.g. Driver, Description, etc.</param>
        public bool DeleteAttribute(Identifier dataSourceId, string attribute)
        {
            // A null identifier or an empty attribute name throws instead of returning false.
            if (dataSourceId == null) throw new ArgumentNullException("dataSourceId");
            if (string.IsNullOrEmpty(attribute)) throw new ArgumentException("Argument shouldn't be null or empty", "attribute");
            var record = Values.FirstOrDefault(item => item.DataSource_ == dataSourceId &&
                                                        item.Attribute.Equals(attribute, StringComparison.InvariantCultureIgnoreCase));
            // Returns false only when no row matches. A found row returns true even when the
            // update option is off, and in that case it is left unmarked.
            if (record == null) return false;
            if (!DB.IsOptionApplied(TransformUpdate.UpdateRegistry)) return true;
            record.PersistAction = RecordAction.Delete;
            return true;
        }
        /// <summary>
        /// Deleted insivudual attribute record
        /// </summary>
        /// <param name="dataSourceName">ODBC datasource name</param>
        /// <param name="attribute">Attribute name e.g. Driver, Description, etc.</param>
        public bool DeleteAttribute(string dataSourceName, string attribute)
        {
            if (string.IsNullOrEmpty(dataSourceName)) throw new ArgumentException("Argument shouldn't be null or empty", "dataSourceName");
            if (string.IsNullOrEmpty(attribute)) throw new ArgumentException("Argument shouldn't be null or empty", "attribute");
            // The data source is resolved by Description, case-insensitively. The first match is
            // used even if that data source is marked for deletion.
            var dataSource = DB.ODBCDataSource.Values.FirstOrDefault(item => item.Description.Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase));
            if (dataSource == null) return false;
            return DeleteAttribute(dataSource.DataSource, attribute);
        }

        #region Private Methods

        private void UpdateRecord(ODBCSourceAttributeRecord record, string value)
        {
            // The comparison ignores case, so replacing "DB1" with "db1" changes nothing and
            // leaves the row's action as it was.
            if (!record.Value.ToString().Equals(value, StringComparison.InvariantCultureIgnoreCase))
            {
                record.Value = new Formatted(value);
                record.PersistAction = RecordAction.Update;
            }
        }

        private bool AddRecord(string dataSourceName, string attribute, string value)
        {
            // LastUser returns true without adding a row, so the caller drops that registry value.
            if (attribute.Equals("LastUser", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            // Driver and DriverId return false, so the caller keeps those registry values.
            if (!attribute.Equals("DriverId", StringComparison.InvariantCultureIgnoreCase) &&
                !attribute.Equals("Driver", StringComparison.InvariantCultureIgnoreCase))
            {
                // First throws InvalidOperationException when no data source has this Description;
                // the caller's catch logs it and the scan stops.
                var dataSourceId = DB.ODBCDataSource.Values.First(item => item.Description.Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase)).DataSource;
                // No PersistAction is set here, unlike in Parse.
                var rec = new ODBCSourceAttributeRecord(dataSourceId, attribute, new Formatted(value));
                var key = new ODBCSourceAttributeKey(dataSourceId, attribute);
                this[key] = rec;
                return true;
            }
            return false;
        }
        #endregion
    }
}
