/*
 * A dictionary of records keyed by TKey that writes its contents into an MSI database handle. The
 * static constructor loads table schemas from an XML file under the application's base directory,
 * once for each closed generic type. WriteToMSIDB first makes sure the target table exists,
 * creating it from the schema entry chosen by the database's summary-info schema number and
 * registering column validation in DB.Validation. It then writes every record not marked Transform
 * and commits periodically. NewUniqueKey builds collision-free keys with counters that Dispose
 * resets.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Schema;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace BusinessLayer.Tables
{
    [DebuggerDisplay("TableName = {TableName}")]
    internal abstract class TableBase<TKey, TValue, TFactory> : Dictionary<TKey, TValue>, ITable where TValue : IRecord where TFactory : IFactory<TKey>, new()
    {
        /// <summary>
        /// This stays null if the XML file is missing or fails to deserialize, and CreateTable then
        /// returns ERROR_FUNCTION_FAILED for any table that does not already exist.
        /// </summary>
        private static readonly SchemaStorage schemas = null;

        /// <summary>
        /// Maps a key to the next numeric suffix NewUniqueKey appends to it; the counters persist
        /// across calls until Dispose.
        /// </summary>
        private readonly Dictionary<TKey, int> _idCounters = new Dictionary<TKey, int>();

        public abstract string TableName { get; }

        static TableBase()
        {
            string location = AppDomain.CurrentDomain.BaseDirectory + "\\Templates\\MsiSchemas.xml";
            if (File.Exists(location))
            {
                XmlReader schText = XmlReader.Create(location);
                try
                {
                    XmlSerializer ser = new XmlSerializer(typeof(SchemaStorage));
                    // The as cast yields null when the result is not a SchemaStorage, which leaves
                    // schemas null just as a failed deserialization does.
                    schemas = ser.Deserialize(schText) as SchemaStorage;
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        public TableBase()
        {
        }

        protected TableBase(IEqualityComparer<TKey> comparer)
          : base(comparer)
        {
        }

        public MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            Stopwatch watch = new Stopwatch();
            Logger.Log(LogLevel.Perfomance, PerfomanceTag.GetStartTag("[WriteToMSIDB]", "Table: " + TableName), Array.Empty<object>());
            Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.INFO, "Writing data to the " + TableName + " table", "", null));
            watch.Start();
            // Transform records are never written, so a table holding only them returns success
            // without checking for or creating the database table.
            if (Count == 0 || Values.All(value => value.PersistAction == RecordAction.Transform))
                return MSIERROR.ERROR_SUCCESS;
            string errorMessage = string.Empty;
            MSIERROR hr = CheckAndCreateTable(hDatabase, TableName, ref errorMessage);
            if (hr != MSIERROR.ERROR_SUCCESS)
            {
                Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, string.IsNullOrEmpty(errorMessage) ? string.Format(Messages.GetText("ERR_CREATE_TABLE"), TableName) : errorMessage, "", null));
                return hr;
            }
            // At least one record passes the filter below, so the first write always overwrites
            // this value.
            hr = MSIERROR.ERROR_FUNCTION_FAILED;
            long recordCount = 0L;
            IEnumerable<TValue> recordsToWrite = Values.Where(value => value.PersistAction != RecordAction.Transform);
            foreach (TValue record in recordsToWrite)
            {
                recordCount++;
                // Any public property carrying NotNullableAttribute must be non-null, or an
                // ArgumentNullException naming the property ends the whole write, leaving earlier
                // records already written.
                PropertyInfo[] properties = record.GetType().GetProperties();
                foreach (PropertyInfo info in properties)
                {
                    object[] attributes = info.GetCustomAttributes(false);
                    foreach (var attribute in attributes)
                    {
                        if (attribute is NotNullableAttribute)
                        {
                            if (info.GetValue(record, null) == null)
                                throw new ArgumentNullException(info.Name);
                            break;
                        }
                    }
                }
                hr = record.WriteToMSIDB(hDatabase);
                // These two codes only log a warning, and the loop continues with the next record,
                // but hr keeps the code, so it becomes the return value if no later write or
                // commit replaces it. Any other non-success code stops the loop and is returned.
                if (hr == MSIERROR.ERROR_FUNCTION_FAILED || hr == MSIERROR.ERROR_BAD_QUERY_SYNTAX)
                {
                    Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.WARNING, string.Format(Messages.GetText("CAN_NOT_WRITE_RECORD"), record, TableName), "", null));
                }
                else
                {
                    if (hr != MSIERROR.ERROR_SUCCESS)
                        break;
                    // The code-page check runs only after a successful write. MST packages are
                    // checked against the vendor code page, MSI packages against the current
                    // profile's code page. Setting the global conflict flag stops further checks,
                    // so the warning is logged once while the flag stays set.
                    if (DB.PackageType == PackageType.Mst)
                    {
                        if (!GeneralConfiguration.MsiCodePageConflict && !record.IsCorrectConvert(GeneralConfiguration.VendorMsiCodePage))
                        {
                            Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.WARNING, Messages.GetText("VENDOR_MSI_CODEPAGE_DOESNT_FIT"), "", null));
                            GeneralConfiguration.MsiCodePageConflict = true;
                        }
                    }
                    else if (DB.PackageType == PackageType.Msi && !GeneralConfiguration.MsiCodePageConflict && !record.IsCorrectConvert(ProfileConfiguration.CurrentProfile.CodePage))
                    {
                        Messenger.Default.Send<CreateMsiLogEvent>(new CreateMsiLogEvent(BasicLogEvent.LogType.WARNING, Messages.GetText("MSI_CODEPAGE_DOESNT_FIT"), "", null));
                        GeneralConfiguration.MsiCodePageConflict = true;
                    }
                    // recordCount also counts records whose write failed, but a commit happens
                    // only on the success path. For example, a commit follows records 250 and 500
                    // only if those writes succeeded. The commit's result replaces hr.
                    if (recordCount % 250L == 0L)
                        hr = MSIAPI.MsiDatabaseCommit(hDatabase);
                }
            }
            if (ProfileConfiguration.CurrentProfile.ShowPersistingPercentage && Values.Count > 0)
                Console.Out.WriteLine();
            watch.Stop();
            Logger.Log(LogLevel.Perfomance, PerfomanceTag.GetCompletedTag("[WriteToMSIDB]", watch.Elapsed, "Table: " + TableName), Array.Empty<object>());
            return hr;
        }

        /// <summary>
        /// Counters are always reset. Records are kept only when DB.Property exists and its
        /// ToString equals this table's ToString; otherwise every entry is removed.
        /// </summary>
        public void Dispose()
        {
            _idCounters.Clear();
            if (Values.Count > 0)
            {
                if (Equals(DB.Property, null) || ToString().CompareTo(DB.Property.ToString()) != 0)
                    Clear();
            }
        }

        /// <summary>
        /// Appends counter values until the key is neither in this table nor the name of a
        /// diff-file property applied to the current package. For example, with "Foo" taken, the
        /// counter for Foo goes from 1 to 2 and "Foo1" results. If "Foo1" is also taken, the
        /// counter for Foo1 starts at 1, giving "Foo11". A later call for "Foo" while "Foo" still
        /// exists yields "Foo2".
        /// </summary>
        public TKey NewUniqueKey(string fromName, string defaultId)
        {
            string newKey = fromName;
            TFactory tFactory = new TFactory();
            TKey tKey = tFactory.CreateKey(newKey);
            newKey = tKey.ToString();
            while (ContainsKey(tKey) || GeneralConfiguration.DiffFileModel != null
              && GeneralConfiguration.DiffFileModel.AppSettings.Properties.Any(found => found.Name == newKey && found.IsApplyedToCurrentPackage()))
            {
                TKey key = tFactory.CreateKey(tKey.ToString());
                if (!_idCounters.ContainsKey(key))
                    _idCounters[key] = 1;
                newKey = newKey + _idCounters[key]++;
                tKey = tFactory.CreateKey(newKey);
            }
            return tKey;
        }

        public TKey NewUniqueKey(string fromName)
        {
            return NewUniqueKey(fromName, "id");
        }

        /// <summary>
        /// An existing table needs no work. Otherwise the schema number read from the summary info
        /// selects which table definition CreateTable uses, and a failed summary-info read is
        /// returned unchanged.
        /// </summary>
        private static MSIERROR CheckAndCreateTable(IntPtr hDatabase, string tableName, ref string errorMessage)
        {
            Facade facade = Facade.CreateFacade(hDatabase);
            if (facade.TablePersistent(tableName))
                return MSIERROR.ERROR_SUCCESS;
            SummaryInfo info;
            MSIERROR hr = facade.GetSummaryInfo(out info);
            return hr != MSIERROR.ERROR_SUCCESS ? hr : CreateTable(hDatabase, tableName, info.Schema, ref errorMessage);
        }

        private static MSIERROR CreateTable(IntPtr hDatabase, string tableName, int schema, ref string errorMessage)
        {
            if (schemas == null)
                return MSIERROR.ERROR_FUNCTION_FAILED;
            // Takes the last entry in file order whose MinSchema is at or below the database's
            // schema number, so entries must be listed in ascending order. With MinSchema 100, 110
            // and 200 and a schema of 150, the entry for 110 is chosen.
            SchemaInfo schemaInfo = schemas.Schemas.LastOrDefault(info => info.MinSchema <= schema);
            if (schemaInfo == null)
                return MSIERROR.ERROR_FUNCTION_FAILED;
            // The table name must match exactly, including case.
            TableInfo tableInfo = schemaInfo.Tables.FirstOrDefault(info => info.Name.Equals(tableName, StringComparison.Ordinal));
            if (tableInfo == null)
            {
                // Looks, ignoring case, for the first entry at or above the current schema number
                // that defines the table, so the error message can name the minimum schema
                // required. The method fails whether or not such an entry is found.
                SchemaInfo neededSchemaInfo = schemas.Schemas.FirstOrDefault(info => info.MinSchema >= schema && info.Tables.FirstOrDefault(table => string.Equals(table.Name.ToLower(), tableName.ToLower())) != null);
                if (neededSchemaInfo != null)
                    errorMessage = DB.PackageType == PackageType.Mst ? string.Format(Messages.GetText("CreateTableErrorSchemaMSTMessage"), tableName, schema, neededSchemaInfo.MinSchema) : string.Format(Messages.GetText("CreateTableErrorSchemaMSIMessage"), tableName, schema, neededSchemaInfo.MinSchema);
                return MSIERROR.ERROR_FUNCTION_FAILED;
            }
            string CreateTableSQL = tableInfo.CreateTableSQL;
            // The view handle is closed on every exit path after the open call.
            MSIERROR hr = MSIAPI.MsiDatabaseOpenView(hDatabase, CreateTableSQL, out IntPtr hView);
            if (hr != MSIERROR.ERROR_SUCCESS)
            {
                MSIAPI.MsiCloseHandle(hView);
                return hr;
            }
            hr = MSIAPI.MsiViewExecute(hView, IntPtr.Zero);
            if (hr != MSIERROR.ERROR_SUCCESS)
            {
                MSIAPI.MsiViewClose(hView);
                MSIAPI.MsiCloseHandle(hView);
                return hr;
            }
            // Each column with validation info gets a Validation entry; an existing entry for the
            // same key is replaced and marked Modified, and a missing one is added.
            foreach (ColumnInfo columnInfo in tableInfo.Columns.Where(info => info.Validation != null))
            {
                ValidationInfo validation = columnInfo.Validation;
                ValidationRecord record = new ValidationRecord(tableInfo.Name, columnInfo.Name, validation);
                ValidationKey key = new ValidationKey(record);
                if (DB.Validation.ContainsKey(key))
                {
                    record.PersistAction = RecordAction.Modified;
                    DB.Validation[key] = record;
                }
                else
                    DB.Validation.Add(key, record);
            }
            // The result of closing the view becomes the method's result, so a close failure is
            // reported even after a successful create.
            hr = MSIAPI.MsiViewClose(hView);
            MSIAPI.MsiCloseHandle(hView);
            return hr;
        }
    }
}
