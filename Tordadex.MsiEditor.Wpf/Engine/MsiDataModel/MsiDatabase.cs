/*
 * Wraps one msi.dll package handle so the model can read and write tables as plain object arrays.
 * Each query or statement goes through WithView, which opens a view, fills a parameter record
 * through SetField, executes it and hands the view to a body. It then closes the record and the
 * view and deletes any temporary files. Query turns fetched records into rows with ReadField,
 * using the view's column types to pick string, short, int or MsiBinary. All methods share the
 * handle opened in the constructor, and Dispose closes it.
 */
namespace Tordadex.MsiEditor.MsiDataModel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using global::VALVINEX.Common.MsiDllWrapper;

    /// <summary>
    /// A package opened through msi.dll (MSIAPI): queries with parameter records, commit, transforms.
    /// </summary>
    internal sealed class MsiDatabase : IDisposable
    {
        /// <summary>
        /// Becomes zero after Dispose, so a second Dispose does nothing.
        /// </summary>
        private IntPtr handle;

        public MsiDatabase(string filePath, bool readOnly, bool create = false)
        {
            // Create wins over readOnly: create true with readOnly true still opens with
            // MSIDBOPEN_CREATE. Otherwise a writable package is opened transacted, so its changes
            // need Commit.
            var mode = create ? MSIDBOPEN.MSIDBOPEN_CREATE : readOnly ? MSIDBOPEN.MSIDBOPEN_READONLY : MSIDBOPEN.MSIDBOPEN_TRANSACT;
            // A failed open throws here, so no half-built instance reaches a caller.
            Check(MSIAPI.MsiOpenDatabase(filePath, mode, out handle), "open " + filePath);
        }

        /// <summary>Runs a query whose '?' markers take <paramref name="parameters"/> (string, number, null or <see cref="MsiBinary"/>) and returns its rows.</summary>
        public List<object[]> Query(string sql, params object[] parameters)
        {
            var rows = new List<object[]>();
            WithView(sql, parameters, view =>
            {
                // The column types are read before any fetch, and their count sets the width of
                // every row.
                string[] types = ColumnInfo(view, MSICOLINFO.MSICOLINFO_TYPES);
                IntPtr record = IntPtr.Zero;
                // Any result other than success ends the loop, the end of the rows included.
                while (MSIAPI.MsiViewFetch(view, ref record) == MSIERROR.ERROR_SUCCESS)
                {
                    var row = new object[types.Length];
                    for (uint i = 0; i < types.Length; i++)
                    {
                        // Record fields are numbered from 1 and the row array from 0, hence i + 1.
                        row[i] = ReadField(record, i + 1, types[i]);
                    }

                    rows.Add(row);
                    // Each fetched record is closed and reset to zero so the next fetch fills a
                    // fresh record.
                    MSIAPI.MsiCloseHandle(record);
                    record = IntPtr.Zero;
                }
            });
            return rows;
        }

        /// <summary>Runs a statement (INSERT, UPDATE, DELETE, CREATE, DROP) with parameters.</summary>
        public void Execute(string sql, params object[] parameters)
        {
            // The body is empty because WithView's execute step does all the work.
            WithView(sql, parameters, view => { });
        }

        /// <summary>Column names and types ("s72", "I2", "v0" …) of a table, in order.</summary>
        public KeyValuePair<string, string>[] GetColumns(string table)
        {
            KeyValuePair<string, string>[] columns = null;
            // Passing false skips executing the view: the names and types come from the view
            // alone, and null parameters mean no record is built.
            WithView("SELECT * FROM `" + table + "`", null, view =>
            {
                string[] names = ColumnInfo(view, MSICOLINFO.MSICOLINFO_NAMES);
                string[] types = ColumnInfo(view, MSICOLINFO.MSICOLINFO_TYPES);
                columns = new KeyValuePair<string, string>[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    columns[i] = new KeyValuePair<string, string>(names[i], types[i]);
                }
            }, false);
            return columns;
        }

        public HashSet<string> GetPrimaryKeys(string table)
        {
            var keys = new HashSet<string>();
            IntPtr record = IntPtr.Zero;
            // If the call fails, the set comes back empty.
            if (MSIAPI.MsiDatabaseGetPrimaryKeys(handle, table, ref record) == MSIERROR.ERROR_SUCCESS)
            {
                uint count = MSIAPI.MsiRecordGetFieldCount(record);
                // Key names sit in fields 1 to count, both ends included.
                for (uint i = 1; i <= count; i++)
                {
                    keys.Add(ReadString(record, i));
                }
            }

            MSIAPI.MsiCloseHandle(record);
            return keys;
        }

        /// <summary>Reads the summary information (MSILayer's facade over this handle; the facade is not disposed, which would close it).</summary>
        public MSILayer.SummaryInfo GetSummaryInfo()
        {
            MSILayer.SummaryInfo summaryInfo;
            Check(MSILayer.Facade.CreateFacade(handle).GetSummaryInfo(out summaryInfo), "read the summary information");
            // A freshly read summary counts as unchanged until something is set on it.
            summaryInfo.IsChanged = false;
            return summaryInfo;
        }

        public void SetSummaryInfo(MSILayer.SummaryInfo summaryInfo)
        {
            Check(MSILayer.Facade.CreateFacade(handle).SetSummaryInfo(summaryInfo), "write the summary information");
        }

        public void Commit()
        {
            Check(MSIAPI.MsiDatabaseCommit(handle), "commit");
        }

        public void ApplyTransform(string transformPath)
        {
            Check(MSIAPI.MsiDatabaseApplyTransform(handle, transformPath, 0), "apply transform " + transformPath);
        }

        /// <summary>Writes the differences between this package and <paramref name="reference"/> as a transform.</summary>
        public void GenerateTransform(MsiDatabase reference, string transformPath)
        {
            Check(MSIAPI.MsiDatabaseGenerateTransform(handle, reference.handle, transformPath, 0, 0), "generate transform " + transformPath);
            // The summary is added to the transform file the previous call wrote, using the same
            // two handles, with no error conditions and no validation flags.
            Check(MSIAPI.MsiCreateTransformSummaryInfo(handle, reference.handle, transformPath, MsiTransformError.None, MsiTransformValidate.None), "transform summary " + transformPath);
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                MSIAPI.MsiCloseHandle(handle);
                handle = IntPtr.Zero;
            }
        }

        private static void Check(MSIERROR result, string what)
        {
            if (result != MSIERROR.ERROR_SUCCESS)
            {
                // The error code is shown as an unsigned number.
                throw new IOException($"msi.dll failed to {what}: error {(uint)result}.");
            }
        }

        private void WithView(string sql, object[] parameters, Action<IntPtr> body, bool execute = true)
        {
            IntPtr view;
            Check(MSIAPI.MsiDatabaseOpenView(handle, sql, out view), "open view " + sql);
            IntPtr record = IntPtr.Zero;
            var temporaryFiles = new List<string>();
            try
            {
                // With no parameters the record stays zero and the view runs without one.
                if (parameters != null && parameters.Length > 0)
                {
                    record = MSIAPI.MsiCreateRecord((uint)parameters.Length);
                    for (uint i = 0; i < parameters.Length; i++)
                    {
                        SetField(record, i + 1, parameters[i], temporaryFiles);
                    }
                }

                // Only GetColumns passes false.
                if (execute)
                {
                    Check(MSIAPI.MsiViewExecute(view, record), "execute " + sql);
                }

                body(view);
            }
            finally
            {
                // The cleanup runs even when Check throws inside the try block.
                if (record != IntPtr.Zero)
                {
                    MSIAPI.MsiCloseHandle(record);
                }

                MSIAPI.MsiViewClose(view);
                MSIAPI.MsiCloseHandle(view);
                // Temporary files are deleted only after the record and view that took streams
                // from them are closed.
                temporaryFiles.ForEach(File.Delete);
            }
        }

        /// <summary>Sets a parameter; a binary is stored from its file (data the package held goes through a temporary file, listed in <paramref name="temporaryFiles"/>).</summary>
        private static void SetField(IntPtr record, uint field, object value, List<string> temporaryFiles)
        {
            switch (value)
            {
                case null:
                // A record field starts out null, so leaving it unset stores a null cell.
                case MsiNull _:
                    break;
                case MsiBinary binary:
                    var path = binary.FilePath;
                    // A binary with no FilePath holds package data; SaveTo writes that data, or an
                    // empty file if it has none.
                    if (path == null)
                    {
                        // Data the package held (a row written anew) is stored again through a temporary file.
                        path = Path.GetTempFileName();
                        binary.SaveTo(path);
                        temporaryFiles.Add(path);
                    }

                    Check(MSIAPI.MsiRecordSetStream(record, field, path), "read stream " + path);
                    break;
                case string text:
                    Check(MSIAPI.MsiRecordSetString(record, field, text), "set string");
                    break;
                default:
                    // Any other value, a short for example, is passed through Convert.ToInt32:
                    // (short)5 is set as 5.
                    Check(MSIAPI.MsiRecordSetInteger(record, field, Convert.ToInt32(value)), "set integer");
                    break;
            }
        }

        private static string[] ColumnInfo(IntPtr view, MSICOLINFO kind)
        {
            IntPtr record = IntPtr.Zero;
            Check(MSIAPI.MsiViewGetColumnInfo(view, kind, ref record), "read column info");
            try
            {
                // The record has one field per column of the view.
                var values = new string[MSIAPI.MsiRecordGetFieldCount(record)];
                for (uint i = 0; i < values.Length; i++)
                {
                    values[i] = ReadString(record, i + 1);
                }

                return values;
            }
            finally
            {
                MSIAPI.MsiCloseHandle(record);
            }
        }

        private static object ReadField(IntPtr record, uint field, string type)
        {
            char kind = char.ToLowerInvariant(type[0]);
            if (kind == 'v')
            {
                // Binary fields are checked for null before the stream is read, so a null cell
                // gives null rather than an empty array.
                return MSIAPI.MsiRecordIsNull(record, field) ? null : new MsiBinary(ReadStream(record, field));
            }

            if (MSIAPI.MsiRecordIsNull(record, field))
            {
                return null;
            }

            if (kind == 'i')
            {
                int value = MSIAPI.MsiRecordGetInteger(record, field);
                // The type's last character tells short from int: "I2" holding 7 gives (short)7,
                // while "i4" gives an int.
                return type.EndsWith("2") ? (object)(short)value : value;
            }

            return ReadString(record, field);
        }

        private static byte[] ReadStream(IntPtr record, uint field)
        {
            uint size = 0;
            // The first call passes no buffer and gets back only the stream's byte count, which
            // sizes the array for the second call.
            Check(MSIAPI.MsiRecordReadStream(record, field, null, ref size), "read a stream's size");
            var data = new byte[size];
            Check(MSIAPI.MsiRecordReadStream(record, field, data, ref size), "read a stream");
            return data;
        }

        private static string ReadString(IntPtr record, uint field)
        {
            uint size = 0;
            // Called without a buffer, this reports the string's length, which does not count the
            // terminating null.
            MSIAPI.MsiRecordGetString(record, field, null, ref size);
            // One more place is needed for the terminator: "Foo" reports 3, so the buffer gets 4.
            size++;
            var buffer = new StringBuilder((int)size);
            MSIAPI.MsiRecordGetString(record, field, buffer, ref size);
            return buffer.ToString();
        }
    }
}
