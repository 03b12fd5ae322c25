/*
 * Maintains the ODBCAttribute table, whose rows are keyed by a driver identifier and an attribute
 * name and carry a formatted value. Parse loads existing rows from an opened package and marks
 * them Persist. AddOrUpdateRecord turns HKLM Registry values under a driver's odbcinst.ini key
 * into attribute rows, updating or adding them according to the UpdateRegistry and AddRegistry
 * options, and flags each handled Registry row with ToRemove. The delete methods only set
 * PersistAction to Delete and leave the rows in the table. Driver identifiers come from
 * DB.ODBCDriver, matched by Description against the driver name, so adding an attribute needs a
 * matching ODBCDriver row.
 */
namespace BusinessLayer.Tables.Registry
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using BusinessLayer.Common.Events;
    using BusinessLayer.Configurations;
    using BusinessLayer.Tables.Factories;
    using BusinessLayer.Tables.Interfaces;
    using BusinessLayer.Utils;

    using DataLayer;

    using GalaSoft.MvvmLight.Messaging;

    using MSILayer.ColumnDataTypes;

    using VALVINEX.Common.MsiDllWrapper;

    internal class ODBCAttribute : TableBase<ODBCAttributeKey, ODBCAttributeRecord, ODBCAttributeIdentifierFactory>, IParseMsiStrategy
    {
        public override string TableName => "ODBCAttribute";

        /// <summary>
        /// Example: value APILevel = 1 under HKLM software\odbc\odbcinst.ini\MyDriver either
        /// updates the existing (MyDriver id, APILevel) row or adds a new row with Value 1. The key
        /// is matched ignoring case.
        /// </summary>
        public void AddOrUpdateRecord(string driverName)
        {
            // Any exception, including one thrown while resolving the driver in AddRecord, ends
            // the whole loop and is only logged with the driver name. Rows handled before the
            // failure keep their changes.
            try
            {
                foreach (KeyValuePair<Identifier, RegistryRecord> kvp in DB.Registry)
                {
                    // Only HKLM rows are read, so HKCU values under the same key are left
                    // untouched.
                    if (kvp.Value.Root != RegistryRoots.HKLM)
                    {
                        continue;
                    }

                    var registryRecordKey = kvp.Value.Key.ToString();

                    if (!registryRecordKey.Equals("software\\odbc\\odbcinst.ini\\" + driverName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    string keyName = kvp.Value.Name.ToString();
                    string keyValue = kvp.Value.Value.ToString();

                    // Drivers marked Delete do not count here, so their values fall through to the
                    // add branch.
                    var existingDriver = DB.ODBCDriver.Values.FirstOrDefault(item =>
                        item.PersistAction != RecordAction.Delete
                        && item.Description.Equals(driverName, StringComparison.InvariantCultureIgnoreCase));

                    if (existingDriver != null)
                    {
                        // The attribute is matched by the driver identifier's text and the
                        // attribute name, both ignoring case, rather than through the table key.
                        var existingAttributeRecord = Values.FirstOrDefault(item =>
                            item.Driver_.ToString().Equals(existingDriver.Driver.ToString(), StringComparison.InvariantCultureIgnoreCase)
                            && item.Attribute.Equals(keyName, StringComparison.InvariantCultureIgnoreCase));

                        if (existingAttributeRecord != null)
                        {
                            // Without UpdateRegistry the stored value is kept, but the Registry
                            // row is still flagged below because an attribute row already covers
                            // it.
                            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                            {
                                UpdateRecord(existingAttributeRecord, keyValue);
                            }

                            kvp.Value.ToRemove = true;

                            continue;
                        }
                    }

                    // AddRecord runs only when AddRegistry is applied, and the Registry row is
                    // flagged only when AddRecord reports the value as handled.
                    if (DB.IsOptionApplied(TransformUpdate.AddRegistry) && AddRecord(driverName, keyName, keyValue))
                    {
                        kvp.Value.ToRemove = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, $"{ex.Message}\n{driverName}\n{ex.StackTrace}\n", "", null));
            }
        }

        /// <summary>
        /// Extract records from the ODBCAttribute table of msi library.
        /// </summary>
        /// <param name="msi"> Msi library that will be parsed. </param>
        /// 
        /// <exception cref="BusinessLayer.Tables.Exceptions.MsiColumnNotFoundException"> Thrown when ODBCAttribute table doesn't contains necessary columns. </exception>
        public void Parse(MsiParser.MsiParsed msi)
        {
            // A package without this table loads nothing and does not raise an error.
            MsiDataModel.MsiTable table = msi.Msi.GetTable("odbcattribute");

            if (table == null)
            {
                return;
            }

            foreach (MsiDataModel.MsiRow row in table.Rows)
            {
                string stringDriver_;
                string stringAttribute;
                string stringValue;

                try
                {
                    // The as string cast yields null for a non-string cell, and a null Attribute
                    // later makes the record constructor throw ArgumentNullException. A missing
                    // column raises KeyNotFoundException, which is rewrapped below with the
                    // package file name.
                    stringDriver_ = row["Driver_"] as string;
                    stringAttribute = row["Attribute"] as string;
                    stringValue = row["Value"] as string;
                }
                catch (KeyNotFoundException ex)
                {
                    throw new Exceptions.MsiColumnNotFoundException(
                        msi.Msi.FileName,
                        "ODBCAttribute",
                        string.Empty,
                        "Table ODBCAttribute does not contains all necessary columns.",
                        ex);
                }

                // column: Driver_
                var id = new Identifier(stringDriver_, isReference: true);

                // creating new ODBCAttribute table key
                var key = new ODBCAttributeKey(id, stringAttribute);

                // creating new ODBCAttribute table record
                var record = new ODBCAttributeRecord(
                    id,
                    stringAttribute,
                    new Formatted(stringValue))
                {
                    PersistAction = RecordAction.Persist
                };

                // adding newly created record to ODBCAttribute table
                this[key] = record;
            }
        }

        /// <summary>
        /// Marks every attribute row of the driver Delete, whatever the UpdateRegistry option. Rows
        /// are matched with the Identifier == operator and stay in the table.
        /// </summary>
        public void DeleteAttributes(Identifier driverId)
        {
            foreach (ODBCAttributeRecord record in Values.Where(item => item.Driver_ == driverId))
            {
                record.PersistAction = RecordAction.Delete;
            }
        }

        /// <summary>
        /// Returns false when no row has this driver and attribute name (compared ignoring case).
        /// When a row exists it returns true, even if UpdateRegistry is not applied and the row
        /// stays unchanged.
        /// </summary>
        public bool DeleteAttribute(Identifier driverId, string attribute)
        {
            if (driverId == null)
            {
                throw new ArgumentNullException(nameof(driverId));
            }

            if (string.IsNullOrEmpty(attribute))
            {
                throw new ArgumentException("Argument shouldn't be null or empty", nameof(attribute));
            }

            var record = Values.FirstOrDefault(item => item.Driver_ == driverId && item.Attribute.Equals(attribute, StringComparison.InvariantCultureIgnoreCase));

            if (record == null)
            {
                return false;
            }

            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
            {
                record.PersistAction = RecordAction.Delete;
            }

            return true;
        }

        /// <summary>
        /// Resolves the driver by matching driverName against ODBCDriver Description, ignoring
        /// case, with no PersistAction filter. An unknown driver returns false; otherwise the
        /// identifier overload decides the result.
        /// </summary>
        public bool DeleteAttribute(string driverName, string attribute)
        {
            if (string.IsNullOrEmpty(driverName))
            {
                throw new ArgumentException("Argument shouldn't be null or empty", nameof(driverName));
            }

            if (string.IsNullOrEmpty(attribute))
            {
                throw new ArgumentException("Argument shouldn't be null or empty", nameof(attribute));
            }

            var driverRecord = DB.ODBCDriver.Values.FirstOrDefault(item => item.Description.Equals(driverName, StringComparison.InvariantCultureIgnoreCase));

            if (driverRecord == null)
            {
                return false;
            }

            return DeleteAttribute(driverRecord.Driver, attribute);
        }

        /// <summary>
        /// Replaces the value and marks the row Modify only when the text differs ignoring case.
        /// For example, stored Yes and registry yes leave the row as it is.
        /// </summary>
        private void UpdateRecord(ODBCAttributeRecord record, string value)
        {
            if (!record.Value.ToString().Equals(value, StringComparison.InvariantCultureIgnoreCase))
            {
                record.Value = new Formatted(value);
                record.PersistAction = RecordAction.Modify;
            }
        }

        /// <summary>
        /// Non-reserved names are stored as new rows and return true. The names usagecount, driver,
        /// fileusage, setup and translator are never stored but also return true, so the caller
        /// still flags their Registry rows.
        /// </summary>
        private bool AddRecord(string driverName, string attribute, string value)
        {
            if (!attribute.Equals("usagecount", StringComparison.InvariantCultureIgnoreCase)
                && !attribute.Equals("driver", StringComparison.InvariantCultureIgnoreCase)
                && !attribute.Equals("fileusage", StringComparison.InvariantCultureIgnoreCase)
                && !attribute.Equals("setup", StringComparison.InvariantCultureIgnoreCase)
                && !attribute.Equals("translator", StringComparison.InvariantCultureIgnoreCase))
            {
                // First throws when no ODBCDriver row has this Description, and
                // AddOrUpdateRecord's catch then logs the error. Unlike rows from Parse, the new
                // row's PersistAction is not set here.
                Identifier driverId = DB.ODBCDriver.Values.First(item => item.Description.Equals(driverName, StringComparison.InvariantCultureIgnoreCase)).Driver;

                var record = new ODBCAttributeRecord(driverId, attribute, new Formatted(value));
                var key = new ODBCAttributeKey(driverId, attribute);

                this[key] = record;

                return true;
            }

            if (attribute.Equals("usagecount", StringComparison.InvariantCultureIgnoreCase)
                || attribute.Equals("driver", StringComparison.InvariantCultureIgnoreCase)
                || attribute.Equals("fileusage", StringComparison.InvariantCultureIgnoreCase)
                || attribute.Equals("setup", StringComparison.InvariantCultureIgnoreCase)
                || attribute.Equals("translator", StringComparison.InvariantCultureIgnoreCase))
            {
                // no need to add anything to the ODBCAttribute table.
                return true;
            }

            return false;
        }
    }
}
