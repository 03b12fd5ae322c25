namespace Tordadex.MsiEditor.MsiDataModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using Tordadex.MsiEditor.ConfigurationXmlStructure;
    using Tordadex.MsiEditor.Constants.Enums;
    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
    using Tordadex.MsiEditor.MsiDataModel.Schema;

    /// <summary>
    /// The tables of a package, by position or by name.
    /// </summary>
    public class MsiTableCollection : ObservableCollection<MsiTable>
    {
        public MsiTable this[string tableName] => this.FirstOrDefault(t => t.TableName == tableName);

        public bool Contains(string tableName)
        {
            return this[tableName] != null && this[tableName].State != MsiTableState.Removed;
        }
    }

    /// <summary>
    /// A package open in the editor: its tables and rows, their lookups, and the unsaved changes,
    /// read and written through msi.dll.
    /// </summary>
    public class Msi : IDisposable
    {
        private static readonly HashSet<string> SystemTables = new HashSet<string> { "_Columns", "_Tables", "_Storages", "_Streams", "_Validation" };

        private MsiDatabase database;
        private string workingPath;

        private Msi(string filePath, bool isReadOnlyMode, string transformPath)
        {
            FilePath = filePath;
            IsReadOnlyMode = isReadOnlyMode;
            TransformPath = transformPath;
            LookupConfig = LookupConfiguration.Default;
            LookupMaps = new LookupMaps(this);
        }

        /// <summary>Raised when the tables and their lookups are loaded.</summary>
        public event EventHandler OnCompletelyLoaded;

        public string FilePath { get; private set; }

        /// <summary>Gets the transform the package was opened with (edits are saved into it), or null.</summary>
        public string TransformPath { get; private set; }

        public bool IsReadOnlyMode { get; }

        public MsiTableCollection Tables { get; } = new MsiTableCollection();

        public LookupMaps LookupMaps { get; }

        public LookupConfiguration LookupConfig { get; }

        public bool IsLookupLoaded => LookupMaps.IsLoaded;

        /// <summary>Gets the summary information (its changes are written on save).</summary>
        public MSILayer.SummaryInfo SummaryInfo { get; private set; }

        /// <summary>Gets whether anything changed since the package was opened or saved.</summary>
        public bool IsChanged => Tables.Any(t => t.IsChanged) || SummaryInfo.IsChanged;

        /// <summary>Gets the folder where the package's icons are written for display.</summary>
        public string TempMsiIconsFolderPath { get; } = Path.Combine(Path.GetTempPath(), "MsiEditorIcons", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Opens a package (and applies a transform to a working copy of it) and loads its tables and lookups.
        /// </summary>
        public static Msi Open(string filePath, bool isReadOnlyMode = false, string transformPath = null)
        {
            var msi = new Msi(Path.GetFullPath(filePath), isReadOnlyMode, transformPath == null ? null : Path.GetFullPath(transformPath));
            msi.workingPath = msi.FilePath;
            if (transformPath != null)
            {
                msi.workingPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".msi");
                File.Copy(msi.FilePath, msi.workingPath);
            }

            msi.database = new MsiDatabase(msi.workingPath, isReadOnlyMode && transformPath == null);
            try
            {
                if (transformPath != null)
                {
                    msi.database.ApplyTransform(msi.TransformPath);
                    msi.database.Commit();
                }

                msi.LoadTables();
                msi.SummaryInfo = msi.database.GetSummaryInfo();
            }
            catch
            {
                msi.Dispose();
                throw;
            }

            msi.LookupMaps.Load();
            msi.OnCompletelyLoaded?.Invoke(msi, EventArgs.Empty);
            return msi;
        }

        /// <summary>Makes an empty package (New.msi in a new temporary folder) and opens it; Save As gives it its place.</summary>
        public static Msi CreateNew()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "New.msi");
            using (var database = new MsiDatabase(path, false, true))
            {
                database.Commit();
            }

            return Open(path);
        }

        /// <summary>Adds a standard table, empty, with the columns the schema gives it (the table itself if present).</summary>
        public MsiTable AddPredefinedTable(MsiStandartTables.MsiStandardTables table)
        {
            var name = table.ToString();
            var existing = Tables[name];
            if (existing != null)
            {
                if (existing.State == MsiTableState.Removed)
                {
                    existing.State = MsiTableState.Modified;
                }

                return existing;
            }

            var info = TableBase.SchemaStorage?.GetTable(name) ?? throw new InvalidOperationException($"The schema has no table {name}.");
            var msiTable = new MsiTable(this, name, info.Columns.OrderBy(c => c.Number).Select(c => new KeyValuePair<string, string>(c.Name, c.Type)), info.Columns.Where(c => c.IsKey).Select(c => c.Name).ToList())
            {
                State = MsiTableState.Added,
                IsNew = true
            };
            Tables.Add(msiTable);
            return msiTable;
        }

        /// <summary>Marks a table for removal on save.</summary>
        public void DropTable(MsiTable table)
        {
            table.State = MsiTableState.Removed;
        }

        /// <summary>Writes the changes into the package (or, opened with a transform, into the transform).</summary>
        public void Save()
        {
            if (IsReadOnlyMode)
            {
                throw new InvalidOperationException("The package is open read-only.");
            }

            try
            {
                WriteChanges(database);
                database.Commit();
            }
            catch
            {
                // What was written before the failure is dropped (opened again uncommitted); the changes stay pending for the next save.
                database.Dispose();
                database = new MsiDatabase(workingPath, false);
                throw;
            }

            if (TransformPath != null)
            {
                using (var original = new MsiDatabase(FilePath, true))
                {
                    database.GenerateTransform(original, TransformPath);
                }
            }

            AcceptChanges();
        }

        /// <summary>Writes the package with its changes to another file, which the editor then works on.</summary>
        public void SaveAs(string filePath)
        {
            filePath = Path.GetFullPath(filePath);
            File.Copy(workingPath, filePath, true);
            using (var target = new MsiDatabase(filePath, false))
            {
                WriteChanges(target);
                target.Commit();
            }

            database.Dispose();
            if (TransformPath != null)
            {
                File.Delete(workingPath);
            }

            database = new MsiDatabase(filePath, false);
            FilePath = workingPath = filePath;
            TransformPath = null;
            AcceptChanges();
        }

        public void Dispose()
        {
            database?.Dispose();
            database = null;
            if (TransformPath != null && workingPath != FilePath && File.Exists(workingPath))
            {
                File.Delete(workingPath);
            }

            if (Directory.Exists(TempMsiIconsFolderPath))
            {
                Directory.Delete(TempMsiIconsFolderPath, true);
            }
        }

        private void LoadTables()
        {
            foreach (var name in database.Query("SELECT `Name` FROM `_Tables`").Select(r => (string)r[0]).Where(n => !SystemTables.Contains(n)).OrderBy(n => n, StringComparer.Ordinal))
            {
                var table = new MsiTable(this, name, database.GetColumns(name), database.GetPrimaryKeys(name));
                foreach (var column in table.Columns)
                {
                    var config = LookupConfig?[name, column.ColumnName];
                    column.LookupType = config?.ColumnType ?? MsiXmlColumnType.Regular;
                    column.SoftValidationColumnType = config?.ValidationType ?? ValidationColumnType.None;
                    column.ShowHex = config?.ShowHex ?? false;
                }

                table.Load(database.Query("SELECT * FROM `" + name + "`"));
                Tables.Add(table);
            }
        }

        /// <summary>
        /// Reads tables from .idt files (export format: names, types, "table keys", rows; a binary cell names a file in
        /// the folder named after the table): a table the package lacks is added, rows of one it has are added or replaced by key.
        /// </summary>
        public void ImportTables(IEnumerable<string> idtPaths)
        {
            foreach (var path in idtPaths)
            {
                var lines = File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => l.Split('\t').Select(Unescape).ToArray()).ToList();
                if (lines.Count < 3 || lines[2].Skip(1).FirstOrDefault() == "_ForceCodepage")
                {
                    continue;
                }

                var name = lines[2][0];
                var table = Tables[name];
                if (table == null || table.State == MsiTableState.Removed)
                {
                    if (table != null)
                    {
                        Tables.Remove(table);
                    }

                    table = new MsiTable(this, name, lines[0].Zip(lines[1], (n, t) => new KeyValuePair<string, string>(n, t)), lines[2].Skip(1).ToList()) { State = MsiTableState.Added, IsNew = table == null };
                    Tables.Add(table);
                }

                foreach (var values in lines.Skip(3))
                {
                    var row = table.NewRow();
                    for (int i = 0; i < table.Columns.Count && i < values.Length; i++)
                    {
                        var column = table.Columns[lines[0][i]];
                        row[column.Index] = column.DataType == typeof(MsiBinary)
                            ? (values[i].Length == 0 ? null : new MsiBinary(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), name, values[i])))
                            : (object)(values[i].Length == 0 ? null : values[i]);
                    }

                    var existing = table.Rows.GetByKeys(row.Key);
                    if (existing == null)
                    {
                        table.AddRow(row);
                        continue;
                    }

                    table.RestoreRow(existing);
                    foreach (var column in table.Columns.Where(c => !c.IsKeyColumn))
                    {
                        existing[column.Index] = row[column.Index];
                    }
                }
            }

            LookupMaps.Load();
        }

        /// <summary>An .idt cell keeps tab, CR and LF as \x15, \x11 and \x19.</summary>
        private static string Unescape(string value)
        {
            return value.Replace('\x15', '\t').Replace('\x11', '\r').Replace('\x19', '\n');
        }

        private void WriteChanges(MsiDatabase target)
        {
            if (SummaryInfo.IsChanged)
            {
                target.SetSummaryInfo(SummaryInfo);
            }

            foreach (var table in Tables.Where(t => t.IsChanged).ToList())
            {
                if (table.State == MsiTableState.Removed)
                {
                    if (!table.IsNew)
                    {
                        target.Execute("DROP TABLE `" + table.TableName + "`");
                    }

                    continue;
                }

                if (table.IsNew)
                {
                    target.Execute("CREATE TABLE `" + table.TableName + "` (" +
                        string.Join(", ", table.Columns.Select(c => "`" + c.ColumnName + "` " + c.ColumnInfo.SqlType)) +
                        " PRIMARY KEY " + string.Join(", ", table.KeyColumns.Select(c => "`" + c.ColumnName + "`")) + ")");
                }

                string where = " WHERE " + string.Join(" AND ", table.KeyColumns.Select(c => "`" + c.ColumnName + "` = ?"));
                foreach (var row in table.Rows.ToList())
                {
                    bool keyChanged = row.RowState == MsiRowState.Updated && table.KeyColumns.Any(c => row.GetCell(c.ColumnName).IsModified);
                    if (row.RowState == MsiRowState.Deleted || keyChanged)
                    {
                        // msi.dll updates no key column: a row whose key changed is deleted and inserted again.
                        target.Execute("DELETE FROM `" + table.TableName + "`" + where, row.OriginalKeys);
                    }

                    if (row.RowState == MsiRowState.Added || keyChanged)
                    {
                        target.Execute("INSERT INTO `" + table.TableName + "` (" + string.Join(", ", table.Columns.Select(c => "`" + c.ColumnName + "`")) + ") VALUES (" +
                            string.Join(", ", table.Columns.Select(c => "?")) + ")", table.Columns.Select(c => row.GetStoredValue(c.Index)).ToArray());
                    }
                    else if (row.RowState == MsiRowState.Updated)
                    {
                        var changed = table.Columns.Where(c => row.GetCell(c.ColumnName).IsModified).ToList();
                        target.Execute("UPDATE `" + table.TableName + "` SET " + string.Join(", ", changed.Select(c => "`" + c.ColumnName + "` = ?")) + where,
                            changed.Select(c => row.GetStoredValue(c.Index)).Concat(row.OriginalKeys).ToArray());
                    }
                }
            }
        }

        private void AcceptChanges()
        {
            SummaryInfo.IsChanged = false;
            foreach (var table in Tables.Where(t => t.State == MsiTableState.Removed).ToList())
            {
                Tables.Remove(table);
            }

            foreach (var table in Tables)
            {
                table.AcceptChanges();
            }

            LookupMaps.Load();
        }
    }
}
