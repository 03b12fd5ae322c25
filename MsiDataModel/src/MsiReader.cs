/*
 * Opens an MSI file read-only through the Windows Installer automation objects and turns its
 * schema and rows into MsiTable objects. OpenMsi is the only way to get an instance, and it sets
 * the database that every other method queries. GetSchema must run before ReadData, because it
 * fills each table's columns and their DataType, which ReadData uses to convert fields. The
 * installer object is created lazily on first use, and Dispose or the finalizer releases both COM
 * objects.
 */
namespace MsiDataModel
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using MsiDataModel.Exceptions;
    using VALVINEX.Common.MsiDllWrapper;
    using WindowsInstaller;

    /// <summary>
    /// Reads metadata and data from a msi file.
    /// </summary>
    internal class MsiReader : IDisposable
    {
        /// <summary>
        /// Each row gives a column's table, its 1-based position and its name, read by GetSchema as
        /// fields 1, 2 and 3.
        /// </summary>
        private const string ColumnsView = "SELECT `Table`, `Number`, `Name`, `Type` FROM `_Columns`";
        private const string TablesView = "SELECT `Name` FROM `_Tables`";
        /// <summary>
        /// These tables get their columns from a SELECT * header instead of from _Columns, and are
        /// flagged IsSystem.
        /// </summary>
        private static readonly HashSet<string> SystemTables = new HashSet<string> { "_Columns", "_Storages", "_Streams", "_Tables" };
        /// <summary>
        /// Set only by OpenMsi and cleared by Dispose.
        /// </summary>
        private Database databaseObject;
        private bool disposed;
        private Installer installerObject;


        /// <summary>
        /// Private so that instances only come from OpenMsi, which guarantees the database is open.
        /// </summary>
        private MsiReader()
        {
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="MsiReader"/> class.
        /// </summary>
        ~MsiReader()
        {
            // Dispose(bool) ignores its flag, so the finalizer also releases the database and
            // installer COM objects.
            this.Dispose(false);
        }

        /// <summary>
        /// Creates the installer on first access and reuses it afterwards; after Dispose clears the
        /// field, another access would create a new one.
        /// </summary>
        private Installer InstallerObject
        {
            get
            {
                if (this.installerObject == null)
                {
                    this.installerObject = CreateInstallerObject();
                }

                return this.installerObject;
            }
        }

        /// <summary>
        /// Opens the database.
        /// </summary>
        /// <param name="filePath">The msi file path. Should be never null.</param>
        /// <returns>Instance of <see cref="MsiReader" />.</returns>
        public static MsiReader OpenMsi(string filePath)
        {
            var reader = new MsiReader();
            try
            {
                // if filePath is too long (more than 250 characters), add "\\?\" to the path and convert it to shortened path.
                if (filePath.Length > 250)
                {
                    // The escaped literal yields the four characters \\?\ in front of the path.
                    filePath = "\\\\?\\" + filePath;
                    StringBuilder shortenedPath = new StringBuilder(500);
                    MSIAPI.GetShortPathName(filePath, shortenedPath, shortenedPath.Capacity);
                    filePath = shortenedPath.ToString();
                }

                // Read-only mode means this reader never changes the file.
                reader.databaseObject = reader.InstallerObject.OpenDatabase(filePath, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);
            }
            catch (Exception ex)
            {
                // Any failure, including one from the short-path step, is wrapped in one exception
                // type, with the cause kept as InnerException.
                throw new MsiOpenDatabaseException("Unable to open msi database.", ex);
            }

            return reader;
        }

        /// <summary>
        /// Reads the schema.
        /// </summary>
        /// <param name="filePath">The msi file path. Should be never null.</param>
        /// <returns>A dictionary containing the msi tables.</returns>
        public Dictionary<string, MsiTable> GetSchema(string filePath)
        {
            // Keys are names lower-cased with the invariant culture, so lookups ignore case while
            // MsiTable.Name keeps the original spelling.
            Dictionary<string, MsiTable> tables = new Dictionary<string, MsiTable>();

            // Create system tables.
            foreach (var systemTable in SystemTables)
            {
                MsiTable table = new MsiTable { Name = systemTable, IsSystem = true };
                GetColumnNames(this.databaseObject, table);
                // Add would throw on a duplicate key; the four system names are distinct.
                tables.Add(table.Name.ToLowerInvariant(), table);
            }

            View viewTables = this.databaseObject.OpenView(TablesView);
            viewTables.Execute();
            Record record;

            while ((record = viewTables.Fetch()) != null)
            {
                // Record fields are 1-based, so field 1 is the table name.
                string tableName = record[1];
                string lowerCaseTableName = tableName.ToLower(CultureInfo.InvariantCulture);
                // A table already added, such as a system table or one whose name differs only in
                // case, keeps its first entry.
                if (!tables.ContainsKey(lowerCaseTableName))
                {
                    tables.Add(lowerCaseTableName, new MsiTable { Name = tableName });
                }
            }

            View viewColumns = this.databaseObject.OpenView(ColumnsView);
            viewColumns.Execute();

            // Every _Columns row appends a column to its table; a table that appears only here is
            // created on the spot.
            while ((record = viewColumns.Fetch()) != null)
            {
                string tableName = record[1];
                string lowerCaseTableName = tableName.ToLower(CultureInfo.InvariantCulture);

                // Order comes from the column's Number field, and Name comes from field 3.
                MsiColumn column = new MsiColumn { Order = record.get_IntegerData(2), Name = record[3] };

                if (!tables.ContainsKey(lowerCaseTableName))
                {
                    tables.Add(lowerCaseTableName, new MsiTable { Name = tableName });
                }

                // Columns are appended in fetch order, not sorted by Order; GetColumnTypes builds
                // its query from this same list, so the types line up with it.
                tables[lowerCaseTableName].Columns.Add(column);
            }

            foreach (var table in tables.Values)
            {
                // Types are read in a separate pass, because a table's column list must be
                // complete before its select view is built.
                GetColumnTypes(this.databaseObject, table);
            }

            return tables;
        }

        /// <summary>
        ///  Reads data of a given table.
        /// </summary>
        /// <param name="table">The msi table.</param>
        public void ReadData(MsiTable table)
        {
            // The explicit column list makes record field i + 1 match table.Columns[i].
            var viewSelect = CreateSelectView(table);
            View view = this.databaseObject.OpenView(viewSelect);
            view.Execute();

            Record record = view.Fetch();

            while (record != null)
            {
                MsiRow row = table.NewRow();
                // Fields are 1-based and row cells 0-based: for i = 0, field 1 goes to row[0].
                for (int i = 0; i < record.FieldCount; i++)
                {
                    var index = i + 1;
                    // Null is checked first, so a null field never reaches the type conversions.
                    if (record.get_IsNull(index))
                    {
                        row[i] = null;
                    }
                    else if (table.Columns[i].DataType.Type == typeof(string))
                    {
                        row[i] = record[index];
                    }
                    else if (table.Columns[i].DataType.Type == typeof(int))
                    {
                        row[i] = record.get_IntegerData(index);
                    }
                    else if (table.Columns[i].DataType.Type == typeof(short))
                    {
                        row[i] = (short)record.get_IntegerData(index);
                    }
                    else if (table.Columns[i].DataType.Type == typeof(Stream))
                    {
                        // Stream contents are not read; the cell holds a placeholder text.
                        row[i] = "<binary>";
                    }
                    else
                    {
                        // Throwing here stops the read, but rows added before this point stay in
                        // table.Rows.
                        throw new Exception("Not supported DataType");
                    }
                }

                // A row is added only after all of its fields have been filled.
                table.Rows.Add(row);
                record = view.Fetch();
            }
        }

        public void Dispose()
        {
            // Suppressing finalization stops the finalizer from releasing the objects a second
            // time.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing once the objects have been released.
            if (this.disposed)
            {
                return;
            }

            // The database is released before the installer that opened it.
            if (this.databaseObject != null)
            {
                InstallerFactory.Release(this.databaseObject);
            }

            if (this.installerObject != null)
            {
                InstallerFactory.Release(this.installerObject);
            }

            this.databaseObject = null;
            this.installerObject = null;
            this.disposed = true;
        }

        private static Installer CreateInstallerObject()
        {
            // The installer is reached through COM by ProgID; where there is no COM, the stand-in
            // over msi.dll is created.
            return InstallerFactory.Create();
        }

        /// <summary>
        /// Backticks quote the table name, so names that are reserved words still parse.
        /// </summary>
        private static string CreateSelectAllView(MsiTable table)
        {
            return $"SELECT * FROM `{table.Name}`";
        }

        private static string CreateSelectView(MsiTable table)
        {
            // With no known columns, such as a table listed in _Tables that has no _Columns rows,
            // all columns are selected.
            if (table.Columns == null || table.Columns.Count == 0)
            {
                return CreateSelectAllView(table);
            }

            IEnumerable<string> columns = table.Columns.Select(a => a.Name);

            // For columns A and B of table T, this gives SELECT `A`,`B` FROM `T`.
            return $"SELECT `{string.Join("`,`", columns)}` FROM `{table.Name}`";
        }

        /// <summary>
        /// Replaces the table's columns with the names from a SELECT * view header, so it needs no
        /// _Columns rows.
        /// </summary>
        private static void GetColumnNames(Database database, MsiTable table)
        {
            var viewSelect = CreateSelectAllView(table);
            View view = database.OpenView(viewSelect);
            view.Execute();
            // The names record holds one column name per field.
            Record record = view[WindowsInstaller.MsiColumnInfo.msiColumnInfoNames];
            table.Columns.Clear();

            for (int i = 1; i <= record.FieldCount; i++)
            {
                string field = record[i];
                // Empty names are skipped, but Order stays the field's position, so positions may
                // have gaps.
                if (!string.IsNullOrEmpty(field))
                {
                    table.Columns.Add(new MsiColumn { Name = field, Order = i });
                }
            }
        }

        /// <summary>
        /// Sets each column's DataType from the type strings of a view built on the current column
        /// list, so field i + 1 describes Columns[i].
        /// </summary>
        private static void GetColumnTypes(Database database, MsiTable table)
        {
            string viewSelect = CreateSelectView(table);
            View view = database.OpenView(viewSelect);
            view.Execute();
            // The types record gives one type string per selected field, in select order.
            Record record = view[WindowsInstaller.MsiColumnInfo.msiColumnInfoTypes];

            // column names may not be in the same order as they are actually seen in the database (select * )
            for (int i = 0; i < table.Columns.Count; i++)
            {
                // the " record[i + 1]" is the string representation of the type, i.e. "string(255) or "short"
                table.Columns[i].DataType = new MsiColumnInfo(record[i + 1]);
            }
        }
    }
}
