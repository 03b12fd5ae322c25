/*
 * Builds and maintains the ODBCDataSource table from Registry rows that describe ODBC data
 * sources, and loads existing rows from a package. Fill scans HKLM and HKCU Registry keys directly
 * under software\odbc\odbc.ini\, once or, for a 64-bit source, twice. A name whose row has
 * PersistAction Persist, as Parse sets it, is updated when UpdateRegistry applies; an unknown name
 * goes through AddRecord when AddRegistry applies. AddRecord resolves the owning component and the
 * driver name, converts the component into an ODBC data source component, flags the consumed
 * Registry rows with ToRemove, and passes the name to DB.ODBCSourceAttribute.AddOrUpdateRecord.
 * Data sources are found by their Description text, ignoring case.
 */
namespace BusinessLayer.Tables.Registry
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    using BusinessLayer.Common;
    using BusinessLayer.Common.Events;
    using BusinessLayer.Configurations;
    using BusinessLayer.Tables.Interfaces;
    using BusinessLayer.Utils;

    using DataLayer;

    using GalaSoft.MvvmLight.Messaging;

    using Microsoft.Win32;

    using MSILayer.ColumnDataTypes;

    using VALVINEX.Common.Logging;
    using VALVINEX.Common.MsiDllWrapper;

    internal class ODBCDataSource : IdentifierTable<ODBCDataSourceRecord>, IFillable, IParseMsiStrategy
    {
        /// <summary>
        /// Prefix of the registry key which is used to retrieve ODBC DataSourceName.
        /// </summary>
        private const string KeyPrefix = "software\\odbc\\odbc.ini\\";

        public override string TableName => "ODBCDataSource";

        /// <summary>
        /// Fill records to make mapping between current object and registry
        /// </summary>
        public void Fill()
        {
            // The start tag and notification are sent before the profile check, so when
            // IsFillOdbcDataSource is off the method returns without logging a completed tag.
            Stopwatch fillTime = new Stopwatch();

            Logger.Log(LogLevel.DEBUG, Common.Constants.PerfomanceTag.GetStartTag("[FillTable]", "Table: " + this.TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.NOTIFICATION, "Processing data for the " + this.TableName + " table"));

            fillTime.Start();

            if (!ProfileConfiguration.CurrentProfile.IsFillOdbcDataSource)
            {
                return;
            }

            // For a 64-bit source the scan runs twice, with isX3264 false and then true. Rows
            // added in the first pass are found by Description in the second, so AddRecord is not
            // called for them again.
            if (DB.IsSourceX64)
            {
                this.Fill(false);
                this.Fill(true);
            }
            else
            {
                this.Fill(false);
            }

            fillTime.Stop();
            Logger.Log(LogLevel.DEBUG, Common.Constants.PerfomanceTag.GetCompletedTag("[FillTable]", fillTime.Elapsed, "Table: " + this.TableName));
        }

        /// <summary>
        /// Returns without change at the first missing piece: an existing record under this
        /// identifier, no Registry value named driver under the data source key, an empty component
        /// on that value, or no driver name.
        /// </summary>
        public void AddRecord(string dataSourceName, ODBCDataSourceRegistration registration, bool isX3264)
        {
            try
            {
                Identifier dataSourceId = new Identifier(dataSourceName, isReference: false);
                Identifier componentId = new Identifier(string.Empty, false);
                string driverName = string.Empty;

                if (this.ContainsKey(dataSourceId))
                {
                    return;
                }

                // Collects every HKLM or HKCU value under software\odbc\odbc.ini\<name>. For
                // example, key software\odbc\odbc.ini\Sales with values Driver and DriverId yields
                // both rows, and only the Driver row supplies the component.
                List<RegistryRecord> genericRegistryRecordsWhichAreRelatedToDataSource = DB.Registry.Values.Where(reg => (reg.Root == RegistryRoots.HKLM || reg.Root == RegistryRoots.HKCU)
                        && reg.Key.ToString().Equals(KeyPrefix + dataSourceName, StringComparison.InvariantCultureIgnoreCase)).ToList();

                List<RegistryRecord> dataSourcesRegistryCollection = genericRegistryRecordsWhichAreRelatedToDataSource.Where(reg => reg.Name.ToString().Equals("driver", StringComparison.InvariantCultureIgnoreCase)).ToList();

                RegistryRecord firstAvailableDataSourceRecord = dataSourcesRegistryCollection.FirstOrDefault();
                if (firstAvailableDataSourceRecord == null)
                {
                    return;
                }

                // This is the same row as firstAvailableDataSourceRecord, and its Component_
                // becomes the owner of the new data source row.
                var registryRecord = dataSourcesRegistryCollection.First();
                componentId = registryRecord.Component_;

                // A Driver value with no component leaves nothing to attach the data source to.
                if (componentId == new Identifier(string.Empty, false))
                {
                    return;
                }

                //remove associated registry (driver and driverName) values

                //Get driver name
                foreach (RegistryRecord reg in DB.Registry.Values.Where(reg =>
                    (reg.Root == RegistryRoots.HKLM || reg.Root == RegistryRoots.HKCU)
                    && reg.Key.ToString().Equals("software\\odbc\\odbc.ini\\odbc data sources", StringComparison.InvariantCultureIgnoreCase)
                    && reg.Name.ToString().Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase)).ToList())
                {
                    // The driver name is the value stored under the data source's name in the odbc
                    // data sources key. Only the first match is used and flagged for removal.
                    driverName = reg.Value.ToString();
                    // Mark for removal the data source registry value
                    reg.ToRemove = true;
                    break;
                }

                if (string.IsNullOrEmpty(driverName))
                {
                    // Falls back to the live registry of the machine running this code: HKCU for
                    // User registration and HKLM otherwise. Only a string value is accepted.
                    RegistryKey current = registration == ODBCDataSourceRegistration.User ? Registry.CurrentUser : Registry.LocalMachine;

                    RegistryKey dataSources = current.OpenSubKey("software\\odbc\\odbc.ini\\odbc data sources");
                    if (dataSources != null)
                    {
                        var value = dataSources.GetValue(dataSourceName);
                        if (value != null && dataSources.GetValueKind(dataSourceName) == RegistryValueKind.String)
                        {
                            driverName = (string)value;
                        }
                    }
                }

                if (string.IsNullOrEmpty(driverName))
                {
                    return;
                }

                // The component is converted only when its attributes are exactly RegistryKeyPath,
                // alone or combined with Permanent or with X64. Any other combination keeps its
                // attributes and key path, yet the data source row is still added.
                if (DB.Component[componentId].Attributes == ComponentAttributes.RegistryKeyPath
                    || DB.Component[componentId].Attributes == (ComponentAttributes.RegistryKeyPath | ComponentAttributes.Permanent)
                    || DB.Component[componentId].Attributes == (ComponentAttributes.RegistryKeyPath | ComponentAttributes.X64))
                {
                    // This assignment drops the earlier flags, Permanent and X64 included, and
                    // makes the data source the component's key path.
                    DB.Component[componentId].Attributes = ComponentAttributes.ODBCDataSource;
                    DB.Component[componentId].KeyPath = dataSourceId;

                    // X64 is restored for a 64-bit source only when the Driver value is in HKLM
                    // rather than HKCU and is not under Wow6432Node.
                    if (DB.IsSourceX64
                        && !firstAvailableDataSourceRecord.IsUnderWow6432Node
                        && firstAvailableDataSourceRecord.Root != RegistryRoots.HKCU
                        && (DB.Component[componentId].Attributes & ComponentAttributes.X64) != ComponentAttributes.X64)
                    {
                        DB.Component[componentId].Attributes |= ComponentAttributes.X64;
                    }
                }

                //Remove Driver and DriverId registries
                foreach (var reg in dataSourcesRegistryCollection)
                {
                    // Every Driver and DriverId value of the data source key is flagged, not only
                    // the row whose component was used.
                    reg.ToRemove = true;
                }

                foreach (var reg in genericRegistryRecordsWhichAreRelatedToDataSource.Where(reg => reg.Name.ToString().Equals("driverid", StringComparison.InvariantCultureIgnoreCase)))
                {
                    reg.ToRemove = true;
                }

                // Add necessary data to the ODBCDataSource table
                ODBCDataSourceRecord record = new ODBCDataSourceRecord(dataSourceId, componentId, dataSourceName, driverName, registration);

                // The row is stored before the attribute update, so an exception raised there is
                // logged but leaves this row in place.
                this[dataSourceId] = record;

                // Update table ODBCAttribute
                DB.ODBCSourceAttribute.AddOrUpdateRecord(dataSourceName);
            }
            catch (Exception ex)
            {
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, $"{ex.Message}\n{dataSourceName}\n{ex.StackTrace}\n"));
            }
        }

        /// <summary>
        /// Returns the registration of the first row whose Component_ equals comp, or Machine when
        /// no row has that component.
        /// </summary>
        public ODBCDataSourceRegistration GetRegistration(Identifier comp)
        {
            ODBCDataSourceRegistration registration = ODBCDataSourceRegistration.Machine;
            var record = this.Values.FirstOrDefault(item => item.Component_ == comp);

            if (record != null)
            {
                registration = record.Registration;
            }

            return registration;
        }

        /// <summary>
        /// Loads each package row and marks it Persist, which is the state Fill requires before it
        /// updates a data source. A missing table loads nothing, and a missing column raises
        /// MsiColumnNotFoundException.
        /// </summary>
        public void Parse(MsiParser.MsiParsed msi)
        {
            MsiDataModel.MsiTable table = msi.Msi.GetTable("odbcdatasource");

            if (table == null)
            {
                return;
            }

            foreach (MsiDataModel.MsiRow row in table.Rows)
            {
                string stringDataSource;
                string stringComponent;
                string stringDescription;
                string stringDriverDescription;
                int intRegistration;

                try
                {
                    stringDataSource = row["DataSource"] as string;
                    stringComponent = row["Component_"] as string;
                    stringDescription = row["Description"] as string;
                    stringDriverDescription = row["DriverDescription"] as string;
                    // The integer is cast directly to ODBCDataSourceRegistration, so the enum
                    // holds whatever number the column contains.
                    intRegistration = ParseMsiHelper.GetInteger(row, table.Columns["Registration"]);
                }
                catch (KeyNotFoundException ex)
                {
                    throw new Exceptions.MsiColumnNotFoundException(
                        msi.Msi.FileName,
                        "ODBCDataSource",
                        string.Empty,
                        "Table ODBCDataSource does not contains all necessary columns.",
                        ex);
                }

                // forming key
                var id = new Identifier(stringDataSource, isReference: true);

                // forming new table record
                var record = new ODBCDataSourceRecord(
                    id,
                    new Identifier(stringComponent, false),
                    stringDescription,
                    stringDriverDescription,
                    (ODBCDataSourceRegistration)intRegistration)
                {
                    PersistAction = RecordAction.Persist
                };

                // inserting new record
                this[id] = record;
            }
        }

        /// <summary>
        /// Matches by Description, ignoring case, not by the DataSource key. With UpdateRegistry
        /// applied, the row and all attributes under its DataSource identifier are marked Delete;
        /// without it the method still returns true and changes nothing.
        /// </summary>
        public bool DeleteODBCDataSource(string dataSourceName)
        {
            var record = this.Values.FirstOrDefault(item => item.Description.Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase));

            if (record == null)
            {
                return false;
            }

            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
            {
                record.PersistAction = RecordAction.Delete;
                DB.ODBCSourceAttribute.DeleteAttributes(record.DataSource);
            }

            return true;
        }

        /// <summary>
        /// Keeps keys exactly one level below the prefix, compared after lowercasing the key. The
        /// prefix is 23 characters, so the last backslash must be at index 22 or earlier:
        /// software\odbc\odbc.ini\Sales passes, while software\odbc\odbc.ini\Sales\Extra has a
        /// backslash at index 28 and is skipped. Every value row of a key is visited, so a key with
        /// several values repeats the same name.
        /// </summary>
        private void Fill(bool isX3264)
        {
            foreach (RegistryRecord reg in DB.Registry.Values.Where(reg =>
                (reg.Root == RegistryRoots.HKLM || reg.Root == RegistryRoots.HKCU)
                && reg.Key.ToString().ToLower().StartsWith(KeyPrefix)
                && !(reg.Key.ToString().LastIndexOf('\\') > KeyPrefix.Length - 1)))
            {
                // The data source name keeps the key's original casing.
                var dataSourceName = reg.Key.ToString().Substring(KeyPrefix.Length);
                var registration = reg.Root == RegistryRoots.HKCU ? ODBCDataSourceRegistration.User : ODBCDataSourceRegistration.Machine;

                var dataSource = this.Values.FirstOrDefault(item => item.Description.Equals(dataSourceName, StringComparison.InvariantCultureIgnoreCase));

                // if data source already exists then it should be updated
                if (dataSource != null && dataSource.PersistAction == RecordAction.Persist && DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                {
                    // An existing row is updated only when it is marked Persist and UpdateRegistry
                    // applies. Any other existing row is left unchanged.
                    this.UpdateDataSource(dataSource, registration);
                }
                else
                {
                    // need to add new row
                    if (dataSource == null && DB.IsOptionApplied(TransformUpdate.AddRegistry))
                    {
                        // Later values of the same key find the new row by Description and skip
                        // this call. When AddRecord added nothing, each further value of the key
                        // calls it again.
                        this.AddRecord(dataSourceName, registration, isX3264);
                    }
                }
            }
        }

        /// <summary>
        /// The registration and driver description steps mark the row Modify only when they change
        /// it; the attribute step changes ODBCAttribute rows instead.
        /// </summary>
        private void UpdateDataSource(ODBCDataSourceRecord record, ODBCDataSourceRegistration registration)
        {
            this.UpdateDataSourceRegistration(record, registration);
            this.UpdateDataSourceAttributes(record);
            this.UpdateDataSourceDriverDescription(record);
        }

        /// <summary>
        /// Flags the matching odbc data sources value for removal whether or not it differs. The
        /// value is compared with case-sensitive Equals, so a change in case alone marks the row
        /// Modify.
        /// </summary>
        private void UpdateDataSourceDriverDescription(ODBCDataSourceRecord record)
        {
            RegistryRecord reg = DB.Registry.Values.FirstOrDefault(item =>
                (item.Root == RegistryRoots.HKLM || item.Root == RegistryRoots.HKCU)
                && item.Key.ToString().Equals("software\\odbc\\odbc.ini\\odbc data sources", StringComparison.InvariantCultureIgnoreCase)
                && item.Name.ToString().Equals(record.Description, StringComparison.InvariantCultureIgnoreCase));

            if (reg != null)
            {
                string value = reg.Value.ToString();
                reg.ToRemove = true;

                if (!record.DriverDescription.Equals(value))
                {
                    record.DriverDescription = value;
                    record.PersistAction = RecordAction.Modify;
                }
            }
        }

        private void UpdateDataSourceRegistration(ODBCDataSourceRecord record, ODBCDataSourceRegistration registration)
        {
            if (record.Registration != registration)
            {
                record.Registration = registration;
                record.PersistAction = RecordAction.Modify;
            }
        }

        /// <summary>
        /// Attributes are looked up by the data source's Description, not by its DataSource
        /// identifier.
        /// </summary>
        private void UpdateDataSourceAttributes(ODBCDataSourceRecord record)
        {
            DB.ODBCSourceAttribute.AddOrUpdateRecord(record.Description);
        }
    }
}
