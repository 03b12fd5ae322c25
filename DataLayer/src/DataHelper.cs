/*
 * Builds and runs Windows Installer SQL against an open MSI database handle through the
 * MsiDllWrapper P/Invoke layer. It covers plain statements, row inserts, updates and deletes built
 * from SqlConstructor field lists, reads of a single column, and binary stream inserts. Each
 * operation opens a view, executes it and closes it, and failures are logged through FormatError,
 * which formats the last MSI error record together with the query. Text containing a single quote
 * is kept out of the literal SQL for the fields being set: SetData inserts a blank and then binds
 * the real text to a ? marker, while UpdateExisting writes it into a fetched record and calls
 * MsiViewModify. Only ExecuteBinary commits the database; the other methods leave committing to
 * whoever holds the handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using VALVINEX.Common.Utils.Win32ApiHelpers;
using MsiDllWrapper = VALVINEX.Common.MsiDllWrapper;

namespace DataLayer
{
    public enum RecordAction
    {
        /// <summary>
        /// Only the four numbered members are distinct and every alias equals one of them, so a
        /// switch or == test on Insert, Update, Delete or Ignore also matches its aliases. For
        /// example, SetData returns at once for Transform or Read because they equal Ignore.
        /// </summary>
        Insert = 0,
        Update = 1,
        Delete = 2,
        Ignore = 3,
        // Names the BusinessLayer tables use: a row to add, a row changed, a row to delete,
        // and a row read from the package that is not written again.
        Add = Insert, ADD = Insert, New = Insert, Create = Insert, Detect = Insert, Default = Insert,
        Modified = Update, Modify = Update, ModifyRow = Update, MakeChanges = Update, Change = Update,
        Replace = Update, UpSert = Update, UPDATE = Update, update = Update,
        Remove = Delete, Removed = Delete, REMOVE = Delete, Drop = Delete, delete = Delete,
        Transform = Ignore, None = Ignore, NoAction = Ignore, Undefined = Ignore, Unchanged = Ignore,
        NoChange = Ignore, Original = Ignore, Preserve = Ignore, Persist = Ignore, Persistent = Ignore,
        FromMsiDb = Ignore, Read = Ignore, ReadOnly = Ignore, Reload = Ignore, VerifyInsert = Ignore,
        NA = Ignore, ignore = Ignore
    };

    /// <summary>
    /// Auxilary class to manipulate msi.dll via P/Invoke
    /// </summary>
    public class DataHelper
    {
        /// <summary>
        /// For the structure you need to specify all the fields of a table
        /// </summary>
        public struct SqlConstructor
        {
            /// <summary>
            /// Column name; every generated statement wraps it in backquotes.
            /// </summary>
            public string Field { get; set; }
            /// <summary>
            /// Column kind as text. SetData(bool) and UpdateExisting compare it case-sensitively
            /// against "Num" and "Str", while the RecordAction overload lowercases it first.
            /// UpdateExisting fails on any non-key field whose Type is neither of these.
            /// </summary>
            public string Type { get; set; }
            /// <summary>
            /// Key fields are joined with AND into the WHERE clause that picks the row for updates,
            /// deletes and the parameter UPDATEs. SetData(bool) and UpdateExisting need at least
            /// one key field to build that clause.
            /// </summary>
            public bool IsKey { get; set; }
            /// <summary>
            /// Value in text form. A non-empty Num value is written unquoted into SQL, an empty one
            /// as '', and UpdateExisting parses it with Int32.TryParse.
            /// </summary>
            public string Value { get; set; }

            /// <summary>
            /// Set to the position of the field in query SELECT
            /// </summary>
            /// <value>The position of the field in the SELECT</value>
            internal uint QueryPos { get; set; }
        };

        /// <summary>
        /// Pairs an UPDATE statement ending in a ? marker with the text bound to that marker;
        /// SetData queues one for each value that contains a single quote.
        /// </summary>
        private struct UpdSql
        {
            public string Sql { get; set; }
            public string Value { get; set; }
        };

        /// <summary>
        /// Starting buffer length of zero. With it, the first MsiFormatRecord or MsiRecordGetString
        /// call only reports the needed length as MSIERR_MORE_DATA, and the callers then size the
        /// StringBuilder and call again.
        /// </summary>
        private const uint BufSize = 0;


        /// <summary>
        /// Executes the SQL query.
        /// </summary>
        /// <param name="hDatabase"> Database Handle</param>
        /// <param name="query"> SQL Query</param>
        /// <returns> Returns the status</returns>
        public static MSIERROR ExecuteQuery(IntPtr hDatabase, string query)
        {
            // Runs a statement that returns no rows by opening a view, executing it with no
            // parameter record and closing the view handle. The result is the open or execute
            // status; a failed close is only logged.
            var recordHandle = IntPtr.Zero;
            try
            {
                var status = MsiDllWrapper.MSIERROR.MSIERR_INVALIDDATA;
                // A database handle in error state skips all work and returns MSIERR_INVALIDDATA
                // without logging.
                if (MsiDllWrapper.MSIAPI.MsiGetDatabaseState(hDatabase) != MsiDllWrapper.MSIDBSTATE.MSIDBSTATE_ERROR)
                {
                    status = MsiDllWrapper.MSIAPI.MsiDatabaseOpenView(hDatabase, query, out recordHandle);
                    if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                    {
                        status = MsiDllWrapper.MSIAPI.MsiViewExecute(recordHandle, IntPtr.Zero);
                        if (status != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            FormatError(query, new StringBuilder(), BufSize);
                        }
                        if (MsiDllWrapper.MSIAPI.MsiCloseHandle(recordHandle) != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            FormatError(query, new StringBuilder(), BufSize);
                        }
                    }
                    else
                    {
                        FormatError(query, new StringBuilder(), BufSize);
                    }
                }

                return status;
            }
            catch (OutOfMemoryException)
            {
                // Logs the last MSI error with the query before rethrowing, so the out-of-memory
                // exception still reaches the caller.
                FormatError(query, new StringBuilder(), BufSize);
                throw;
            }
            finally
            {
                if (recordHandle != IntPtr.Zero)
                    MsiDllWrapper.MSIAPI.MsiCloseHandle(recordHandle);
            }
        }

        /// <summary>
        /// Executes the SQL query.
        /// </summary>
        /// <param name="hDatabase"> Database Handle</param>
        /// <param name="query"> SQL Query</param>
        /// <param name="updSql"> Update SQL</param>
        /// <param name="values"> Values for update sql</param>
        /// <returns> Returns the status</returns>
        public static MSIERROR ExecuteQuery(IntPtr hDatabase, string query, string[] updSql, string[] values)
        {
            // Runs query as the first overload does, then runs each updSql[i] with values[i] bound
            // to its single ? marker through a one-field parameter record. updSql needs at least
            // values.Length entries, and a null values throws once the state check passes. The
            // update loop runs even when the main query failed, and the status returned comes from
            // the last step run.
            var recordHandle = IntPtr.Zero;
            var parameter = IntPtr.Zero;
            try
            {
                var status = MsiDllWrapper.MSIERROR.MSIERR_INVALIDDATA;
                if (MsiDllWrapper.MSIAPI.MsiGetDatabaseState(hDatabase) != MsiDllWrapper.MSIDBSTATE.MSIDBSTATE_ERROR)
                {
                    status = MsiDllWrapper.MSIAPI.MsiDatabaseOpenView(hDatabase, query, out recordHandle);
                    if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                    {
                        status = MsiDllWrapper.MSIAPI.MsiViewExecute(recordHandle, IntPtr.Zero);
                        if (status != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            FormatError(query, new StringBuilder(), BufSize);
                        }
                        if (MsiDllWrapper.MSIAPI.MsiCloseHandle(recordHandle) != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            FormatError(query, new StringBuilder(), BufSize);
                        }
                    }
                    else
                    {
                        FormatError(query, new StringBuilder(), BufSize);
                    }

                    // Example: updSql[0] = "UPDATE Property SET `Value` = ? WHERE `Property` =
                    // 'X'" with values[0] = "it's" stores the text without escaping the quote.
                    for (var i = 0; i < values.Length; i++)
                    {
                        status = MsiDllWrapper.MSIAPI.MsiDatabaseOpenView(hDatabase, updSql[i], out recordHandle);
                        // A fresh one-field record carries the parameter; passed to
                        // MsiViewExecute, its field 1 fills the first ? marker.
                        parameter = MsiDllWrapper.MSIAPI.MsiCreateRecord(1);
                        status = MsiDllWrapper.MSIAPI.MsiRecordSetString(parameter, 1, values[i]);
                        if (status != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            // A failed bind stops the loop, leaving the remaining statements
                            // unrun, and returns that status.
                            break;
                        }
                        if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            status = MsiDllWrapper.MSIAPI.MsiViewExecute(recordHandle, parameter);
                            if (status != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                            {
                                FormatError(updSql[i], new StringBuilder(), BufSize);
                            }
                            if (MsiDllWrapper.MSIAPI.MsiCloseHandle(recordHandle) != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                            {
                                FormatError(query, new StringBuilder(), BufSize);
                            }
                        }
                        else
                        {
                            status = FormatError(updSql[i], new StringBuilder(), BufSize);
                        }

                        if (parameter != IntPtr.Zero)
                            MsiDllWrapper.MSIAPI.MsiCloseHandle(parameter);
                    }
                }

                return status;
            }
            catch (OutOfMemoryException)
            {
                FormatError(query, new StringBuilder(), BufSize);
                throw;
            }
            finally
            {
                if (parameter != IntPtr.Zero)
                    MsiDllWrapper.MSIAPI.MsiCloseHandle(parameter);
                if (recordHandle != IntPtr.Zero)
                    MsiDllWrapper.MSIAPI.MsiCloseHandle(recordHandle);
            }
        }

        /// <summary>
        /// Sets the data.
        /// </summary>
        /// <param name="hDatabase"> Database Handle</param>
        /// <param name="table"> Table on which SQL operation should be performed</param>
        /// <param name="values"> data values to be set</param>
        /// <returns> Returns the status</returns>
        public static MSIERROR SetData(IntPtr hDatabase, string table, SqlConstructor[] values)
        {
            // Insert only: updateExisting false always takes the INSERT path.
            return SetData(hDatabase, table, values, false);
        }

        /// <summary>
        /// Sets the data.
        /// </summary>
        /// <param name="hDatabase"> Database Handle</param>
        /// <param name="table"> Table on which SQL operation should be performed</param>
        /// <param name="values"> data values to be set</param>
        /// <param name="updateExisting"> Update query OR insert query</param>
        /// <returns> Returns the status</returns>
        public static MSIERROR SetData(IntPtr hDatabase, string table, SqlConstructor[] values, bool updateExisting)
        {
            // Writes one row with a literal INSERT that inlines every value. Text with a single
            // quote is inserted as a blank and then set by a queued UPDATE that binds the text as
            // a parameter.
            var recordHandle = IntPtr.Zero;
            var recordParam = IntPtr.Zero;
            var sql = "";
            try
            {
                var updateList = new List<UpdSql>();
                var sInsSql = "INSERT INTO " + table + " (";
                var sVal = " VALUES (";
                var updQuery = "UPDATE " + table + " SET ";
                var wQuery = " WHERE ";

                // Example: keys Component = C1 and Directory = D build " WHERE `Component` = 'C1'
                // AND `Directory` = 'D' AND " before the trailing AND is cut.
                foreach (var value in values)
                    if (value.IsKey)
                        wQuery += "`" + value.Field + "`" + " = '" + value.Value + "' AND ";

                wQuery = wQuery.Substring(0, wQuery.Length - 5);  // remove last " AND "

                var status = MsiDllWrapper.MSIERROR.MSIERR_INVALIDDATA;

                if (updateExisting)
                {
                    status = UpdateExisting(hDatabase, table, values);
                    // MSIERR_NOMORE_DATA means no row matched the keys and falls through to the
                    // INSERT; success or any other failure is returned as is, without inserting.
                    if (status != MsiDllWrapper.MSIERROR.MSIERR_NOMORE_DATA)
                    {
                        return status;
                    }
                }

                // No existing record found or update not required
                foreach (var value in values)
                {
                    var bNum = (value.Type.CompareTo("Num") == 0);
                    var valField = value.Value;

                    // SQL parameters content cannot contain the character '
                    if (!string.IsNullOrEmpty(valField) && valField.Contains("'"))
                    {
                        // build the UPDATE SQL string
                        updateList.Add(new UpdSql
                        {
                            Sql = updQuery + "`" + value.Field + "`" + " = ?" + wQuery,
                            Value = valField
                        });

                        // The space stands in for the text in the INSERT, and the queued UPDATE
                        // overwrites it once the row exists.
                        valField = " "; // clear the contents since using a SQL parameter
                    }
                    // build insert SQL string
                    sInsSql += "`" + value.Field + "`" + ", ";
                    // {0} is the quote character: Str values and empty Num values get quotes, and
                    // a non-empty Num value does not. Example: Key (Str, "K", key), Size (Num,
                    // "5") and Note (Str, "a'b") give " VALUES ('K', 5, ' ', " here and the queued
                    // "UPDATE T SET `Note` = ? WHERE `Key` = 'K'" with a'b bound.
                    sVal += string.Format("{0}{1}{0}, ", (!bNum) || string.IsNullOrEmpty(valField) ? "'" : "", valField);
                }

                // remove the the last ','
                sInsSql = sInsSql.Substring(0, sInsSql.Length - 2);
                sVal = sVal.Substring(0, sVal.Length - 2);
                // Continuing the example: INSERT INTO T (`Key`, `Size`, `Note`) VALUES ('K', 5, '
                // ').
                sql = sInsSql + ")" + sVal + ")";
                status = MsiDllWrapper.MSIERROR.MSIERR_INVALIDDATA;
                // An error-state handle skips the INSERT and returns MSIERR_INVALIDDATA.
                if (MsiDllWrapper.MSIAPI.MsiGetDatabaseState(hDatabase) != MsiDllWrapper.MSIDBSTATE.MSIDBSTATE_ERROR)
                {
                    status = MsiDllWrapper.MSIAPI.MsiDatabaseOpenView(hDatabase, sql, out recordHandle);
                    if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                    {
                        status = MsiDllWrapper.MSIAPI.MsiViewExecute(recordHandle, IntPtr.Zero);
                        if (status != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            FormatError(sql, new StringBuilder(), BufSize);
                        }
                        if (MsiDllWrapper.MSIAPI.MsiCloseHandle(recordHandle) != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            FormatError(sql, new StringBuilder(), BufSize);
                        }
                    }
                    else
                    {
                        FormatError(sql, new StringBuilder(), BufSize);
                    }

                    // perform any updates required to update variables containing SQL strings
                    // as paramters
                    if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR && updateList.Count > 0)
                    {
                        // The queued UPDATEs run in field order and only after a successful
                        // INSERT, because each one's WHERE clause must find the new row.
                        foreach (var upd in updateList)
                        {
                            status = MsiDllWrapper.MSIAPI.MsiDatabaseOpenView(hDatabase, upd.Sql, out recordHandle);
                            recordParam = MsiDllWrapper.MSIAPI.MsiCreateRecord(1);
                            status = MsiDllWrapper.MSIAPI.MsiRecordSetString(recordParam, 1, upd.Value);
                            if (status != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                            {
                                // A failed bind stops the remaining updates and returns that
                                // status.
                                break;
                            }

                            if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                            {
                                status = MsiDllWrapper.MSIAPI.MsiViewExecute(recordHandle, recordParam);
                                if (status != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                                {
                                    FormatError(upd.Sql, new StringBuilder(), BufSize);
                                }

                                if (MsiDllWrapper.MSIAPI.MsiCloseHandle(recordHandle) !=
                                    MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                                {
                                    FormatError(upd.Sql, new StringBuilder(), BufSize);
                                }
                            }
                            else
                            {
                                status = FormatError(upd.Sql, new StringBuilder(), BufSize);
                            }

                            if (recordParam != IntPtr.Zero)
                                MsiDllWrapper.MSIAPI.MsiCloseHandle(recordParam);
                        }
                    }
                }

                // The status is the INSERT's, or the last queued UPDATE's execute status when any
                // ran.
                return status;
            }
            catch (OutOfMemoryException)
            {
                FormatError(sql, new StringBuilder(), BufSize);
                throw;
            }
            finally
            {
                if (recordParam != IntPtr.Zero)
                    MsiDllWrapper.MSIAPI.MsiCloseHandle(recordParam);
                if (recordHandle != IntPtr.Zero)
                    MsiDllWrapper.MSIAPI.MsiCloseHandle(recordHandle);
            }
        }

        public static MSIERROR SetData(IntPtr hDatabase, string table, SqlConstructor[] values, RecordAction action)
        {
            // Ignore and every alias equal to it write nothing and report success.
            if (action == RecordAction.Ignore)
                return MSIERROR.MSIERR_NOERROR;

            // SQL parameters content cannot contain the character '
            if (values.Any(item =>
            {
                // Type is lowercased here, so "NUM" or "num" also counts as numeric, unlike the
                // case-sensitive tests in SetData(bool) and UpdateExisting.
                return item.Type.ToLower() != "num" && !string.IsNullOrEmpty(item.Value) &&
                       item.Value.Contains('\'');
            }))
            {
                // Quoted text cannot go into the literal SQL below. Update is therefore handed to
                // UpdateExisting, which writes fields through a fetched record and returns
                // MSIERR_NOMORE_DATA without inserting when no row matches. Insert goes to the
                // parameter path of SetData(bool), and Delete keeps the literal path.
                if (action == RecordAction.Update)
                {
                    return UpdateExisting(hDatabase, table, values);
                }

                if (action == RecordAction.Insert)
                {
                    return SetData(hDatabase, table, values, false);
                }
            }

            var sql = string.Empty;
            string wQry, updSql;

            switch (action)
            {
                case RecordAction.Insert:
                    // Example: Key (Str, "K") and Size (Num, "") give INSERT INTO T (`Key`,`Size`)
                    // VALUES ('K','').
                    var fieldNames = string.Join(",", values.Select(val => "`" + val.Field + "`"));
                    var fieldValues = string.Join(",",
                        values.Select(val => val.Type.ToLower() != "num"
                            ? "'" + val.Value + "'"
                            : string.IsNullOrEmpty(val.Value)
                                ? "'" + val.Value + "'"
                                : val.Value));
                    sql = $"INSERT INTO {table} ({fieldNames}) VALUES ({fieldValues})";
                    break;
                case RecordAction.Update:
                    // Example: Key (Str, "K", key) and Size (Num, "5") give UPDATE T SET `Size`=5
                    // WHERE `Key`='K'; an empty Num value becomes ''.
                    var keyConditions = values.Where(val => val.IsKey).Select(val => val.Type.ToLower() != "num"
                        ? $"`{val.Field}`='{val.Value}'"
                        : $"`{val.Field}`={(!string.IsNullOrEmpty(val.Value) ? val.Value : "''")}");
                    wQry = string.Join(" AND ", keyConditions);


                    var nonKeyAssignments = values.Where(val => !val.IsKey).Select(val => val.Type.ToLower() != "num"
                        ? $"`{val.Field}`='{val.Value}'"
                        : $"`{val.Field}`={(!string.IsNullOrEmpty(val.Value) ? val.Value : "''")}");
                    updSql = string.Join(",", nonKeyAssignments);

                    sql = $"UPDATE {table} SET {updSql} WHERE {wQry}";
                    break;
                case RecordAction.Delete:
                    // Delete uses only the key fields, e.g. DELETE FROM T WHERE `Key`='K'.
                    var deleteKeyConditions = values.Where(val => val.IsKey).Select(val => val.Type.ToLower() != "num"
                        ? $"`{val.Field}`='{val.Value}'"
                        : $"`{val.Field}`={(!string.IsNullOrEmpty(val.Value) ? val.Value : "''")}");
                    wQry = string.Join(" AND ", deleteKeyConditions);

                    sql = $"DELETE FROM {table} WHERE {wQry}";
                    break;
            }

            // Unlike the other writers, this path has no database state check and no FormatError
            // logging, so failures come back only as status.
            var status = MSIERROR.MSIERR_INVALIDDATA;

            var recordPtr = IntPtr.Zero;

            try
            {
                // An OpenView failure returns at once, and the finally still releases the handle.
                status = MsiDllWrapper.MSIAPI.MsiDatabaseOpenView(hDatabase, sql, out recordPtr);
                if (status != MSIERROR.MSIERR_NOERROR) return status;

                status = MsiDllWrapper.MSIAPI.MsiViewExecute(recordPtr, IntPtr.Zero);
                if (status != MSIERROR.MSIERR_NOERROR)
                {
                    // The view is closed before the execute failure is returned.
                    MsiDllWrapper.MSIAPI.MsiViewClose(recordPtr);
                    return status;
                }

                status = MsiDllWrapper.MSIAPI.MsiViewClose(recordPtr);
                if (status != MSIERROR.MSIERR_NOERROR) return status;
            }
            catch
            {
                // Any exception is swallowed and the last status assigned is returned, e.g.
                // MSIERR_INVALIDDATA when OpenView itself threw.
                return status;
            }
            finally
            {
                MsiDllWrapper.MSIAPI.MsiCloseHandle(recordPtr);
            }

            // On success the MsiViewClose status is returned.
            return status;
        }

        /// <summary>
        /// Updates the existing record if there is one. If there is no record with the specified key data, we continue
        /// with the Insert Query. If there is a match, the update is handled through MsiViewModify.
        /// </summary>
        /// <param name="hDatabase"> Database handle </param>
        /// <param name="table">Table</param>
        /// <param name="values"> key-value paris</param>
        /// <returns> Returns the status</returns>
        private static MSIERROR UpdateExisting(IntPtr hDatabase, string table, SqlConstructor[] values)
        {
            // First we create a query string for buidling the SELECT statement
            var sQry = "SELECT ";
            // Selects every field of the row matching the key fields, overwrites the non-key
            // fields of the first fetched record and writes it back with
            // MsiViewModify(MSIMODIFY_UPDATE). A missing row yields MSIERR_NOMORE_DATA without
            // logging.
            const string frmStr = " FROM ";
            var wQry = " WHERE ";

            // MSI record fields are numbered from 1, so element ind of values sits at column ind +
            // 1 of the SELECT.
            const uint queryPos = 1;

            // Example: Key (key, "K"), Name and Size build SELECT `Key`, `Name`, `Size` FROM T
            // WHERE `Key` = 'K' with QueryPos 1, 2 and 3. Indexing writes QueryPos into the
            // caller's array elements; a foreach copy of the struct would not keep it.
            for (var ind = 0; ind < values.Length; ind++)
            {
                if (values[ind].IsKey)
                    //  This filters a single record. We expect there to be only one
                    wQry += "`" + values[ind].Field + "`" + " = '" + values[ind].Value + "' AND ";
                sQry += "`" + values[ind].Field + "`" + ", ";
                //Tag the position of the field
                values[ind].QueryPos = queryPos + (uint)ind;
            }
            sQry = sQry.Substring(0, sQry.Length - 2);
            wQry = wQry.Substring(0, wQry.Length - 5);
            sQry = sQry + frmStr + table + wQry;

            // Perform the query
            var status = MsiDllWrapper.MSIERROR.MSIERR_INVALIDDATA;
            IntPtr hRecord = IntPtr.Zero;
            IntPtr qHandle = IntPtr.Zero;

            try
            {
                if (MsiDllWrapper.MSIAPI.MsiGetDatabaseState(hDatabase) !=
                    MsiDllWrapper.MSIDBSTATE.MSIDBSTATE_ERROR)
                {
                    status = MsiDllWrapper.MSIAPI.MsiDatabaseOpenView(hDatabase, sQry, out qHandle);
                    if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                    {
                        status = MsiDllWrapper.MSIAPI.MsiViewExecute(qHandle, IntPtr.Zero);
                        if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            // Only the first matching row is fetched and updated; with no match,
                            // MSIERR_NOMORE_DATA passes through unchanged.
                            status = MsiDllWrapper.MSIAPI.MsiViewFetch(qHandle, ref hRecord);

                            if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                            {
                                foreach (var value in values)
                                {
                                    // Key fields are left as fetched, so the update never changes
                                    // the row's key.
                                    if (value.IsKey) continue;
                                    // Resetting to MSIERR_INVALIDDATA makes a Type other than
                                    // "Str" or "Num", or an unusable Num value, stop the loop and
                                    // fail the update.
                                    status = MsiDllWrapper.MSIERROR.MSIERR_INVALIDDATA;

                                    if (value.Type.CompareTo("Str") == 0)
                                    {
                                        status =
                                            MsiDllWrapper.MSIAPI.MsiRecordSetString(hRecord, value.QueryPos,
                                                value.Value);
                                    }
                                    else
                                    {
                                        if (value.Type.CompareTo("Num") == 0)
                                        {
                                            int result;
                                            // Example: "12" is stored as integer 12 and "" as an
                                            // empty string, while "abc" or a value past the Int32
                                            // range leaves status at MSIERR_INVALIDDATA.
                                            if (Int32.TryParse(value.Value, out result))
                                                status =
                                                    MsiDllWrapper.MSIAPI.MsiRecordSetInteger(hRecord, value.QueryPos,
                                                        result);
                                            else if (string.IsNullOrEmpty(value.Value))
                                                status =
                                                    MsiDllWrapper.MSIAPI.MsiRecordSetString(hRecord, value.QueryPos,
                                                        string.Empty);
                                        }
                                    }

                                    if (status != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                                    {
                                        break;
                                    }
                                }

                                if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                                {
                                    // MsiViewModify returns an MSIDBERROR code, so any failure is
                                    // mapped to MSIERR_INVALIDDATA for the caller.
                                    if (MsiDllWrapper.MSIAPI.MsiViewModify(qHandle, MsiDllWrapper.MSIMODIFY.MSIMODIFY_UPDATE,
                                            hRecord) != MsiDllWrapper.MSIDBERROR.MSIDBERROR_NOERROR)
                                    {
                                        status = MsiDllWrapper.MSIERROR.MSIERR_INVALIDDATA;
                                    }

                                    MsiDllWrapper.MSIAPI.MsiViewClose(qHandle);
                                    MsiDllWrapper.MSIAPI.MsiCloseHandle(qHandle);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (hRecord != IntPtr.Zero)
                    MsiDllWrapper.MSIAPI.MsiCloseHandle(hRecord);
                if (qHandle != IntPtr.Zero)
                    MsiDllWrapper.MSIAPI.MsiCloseHandle(qHandle);
            }

            // Success and a missing row are both normal results; only other statuses log the
            // SELECT through FormatError.
            switch (status)
            {
                case MsiDllWrapper.MSIERROR.MSIERR_NOERROR:
                    break;
                case MsiDllWrapper.MSIERROR.MSIERR_NOMORE_DATA:
                    break;
                default:
                    FormatError(sQry, new StringBuilder(), BufSize);
                    break;
            };
            return status;

        }

        /// <summary>
        /// Fills the string list.
        /// </summary>
        /// <param name="hDatabase">Database Handle</param>
        /// <param name="query">Query</param>
        /// <returns> Returns the status</returns>
        public static List<string> FillStringList(IntPtr hDatabase, string query)
        {
            // Returns the first column of every row the query yields. Failures are only logged: a
            // handle in error state or a failed OpenView gives an empty list, and a failure during
            // fetching gives the rows read so far.
            try
            {
                var retVal = new List<string>();
                var resultHandle = IntPtr.Zero;
                // The StringBuilder and bufSize are reused across rows, so the buffer only grows
                // when a longer value turns up.
                var result = new StringBuilder(40);
                var bufSize = BufSize;

                if (MsiDllWrapper.MSIAPI.MsiGetDatabaseState(hDatabase) !=
                    MsiDllWrapper.MSIDBSTATE.MSIDBSTATE_ERROR)
                {
                    IntPtr recordHandle;
                    var status = MsiDllWrapper.MSIERROR.MSIERR_INVALIDDATA;
                    status = MsiDllWrapper.MSIAPI.MsiDatabaseOpenView(hDatabase, query, out recordHandle);

                    if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                    {
                        status = MsiDllWrapper.MSIAPI.MsiViewExecute(recordHandle, IntPtr.Zero);
                        if (status != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            status = FormatError(query, new StringBuilder(), BufSize);
                        }
                        var fetchSuccessful = true;
                        for (var Count = 0; fetchSuccessful; Count++)
                        {
                            status = MsiDllWrapper.MSIAPI.MsiViewFetch(recordHandle, ref resultHandle);
                            // A null record handle or MSIERR_NOMORE_DATA ends the loop, which is
                            // the normal way out after the last row.
                            if (resultHandle == IntPtr.Zero || status == MsiDllWrapper.MSIERROR.MSIERR_NOMORE_DATA)
                            {
                                fetchSuccessful = false;
                                break;
                            }

                            status = MsiDllWrapper.MSIAPI.MsiRecordGetString(resultHandle, 1, result, ref bufSize);
                            // Example: bufSize 0 and the value "ProductName" (11 characters)
                            // return MSIERR_MORE_DATA with bufSize 11. It becomes 12 for the
                            // terminating null, the capacity grows, and the second call fills
                            // result.
                            if (status == MsiDllWrapper.MSIERROR.MSIERR_MORE_DATA)
                            {
                                bufSize++;
                                result.Capacity = (int)bufSize;
                                status = MsiDllWrapper.MSIAPI.MsiRecordGetString(resultHandle, 1, result, ref bufSize);
                            }

                            // Empty values are dropped, so the list can be shorter than the number
                            // of rows.
                            if (result.Length > 0)
                            {
                                retVal.Add(result.ToString());
                            }

                            // Each row's record is closed and the handle reset before the next
                            // fetch.
                            MsiDllWrapper.MSIAPI.MsiCloseHandle(resultHandle);
                            resultHandle = IntPtr.Zero;
                        }
                        if (status != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            status = FormatError(query, new StringBuilder(), BufSize);
                        }
                        if (MsiDllWrapper.MSIAPI.MsiCloseHandle(recordHandle) != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            FormatError(query, new StringBuilder(), BufSize);
                        }
                    }
                    else
                    {
                        status = FormatError(query, new StringBuilder(), BufSize);
                    }
                }

                return retVal;
            }
            catch (OutOfMemoryException)
            {
                FormatError(query, new StringBuilder(), BufSize);
                throw;
            }
        }

        /// <summary>
        /// Executes the sql query with binary data stream inside.
        /// </summary>
        /// <param name="hDatabase">Database handle</param>
        /// <param name="query"> Sql Query</param>
        /// <param name="name"> Name of binary file</param>
        /// <param name="binaryPath"> path of binary file </param>
        /// <returns> Returns the status</returns>
        public static MSIERROR ExecuteBinary(IntPtr hDatabase, string query, string name, string binaryPath)
        {
            try
            {
                // Paths over 250 characters are replaced through FileSystem.GetShortPathName. The
                // \\?\ prefix is the Win32 extended-length form that lets path functions accept
                // names beyond MAX_PATH.
                if (binaryPath.Length > 250)
                    binaryPath = FileSystem.GetShortPathName(@"\\?\" + binaryPath);

                var status = MsiDllWrapper.MSIERROR.MSIERR_INVALIDDATA;

                if (MsiDllWrapper.MSIAPI.MsiGetDatabaseState(hDatabase) != MsiDllWrapper.MSIDBSTATE.MSIDBSTATE_ERROR)
                {
                    IntPtr recordHandle;
                    status = MsiDllWrapper.MSIAPI.MsiDatabaseOpenView(hDatabase, query, out recordHandle);
                    Logger.Log(LogLevel.Trace, "MsiDatabaseOpenView completed.");
                    if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                    {
                        status = MsiDllWrapper.MSIAPI.MsiViewExecute(recordHandle, IntPtr.Zero);
                        Logger.Log(LogLevel.Trace, "MsiViewExecute completed.");

                        if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                        {
                            // Field 1 of the new record holds name and field 2 the stream read
                            // from binaryPath, so the view opened by query must take these as its
                            // first two columns.
                            var record = MsiDllWrapper.MSIAPI.MsiCreateRecord(2);
                            MsiDllWrapper.MSIAPI.MsiRecordSetString(record, 1, name);
                            MsiDllWrapper.MSIAPI.MsiRecordSetStream(record, 2, binaryPath);

                            Logger.Log(LogLevel.Trace, "MsiCreateRecord&MsiRecordSetString completed.");
                            // The insert result is kept in sErrStatus, both to log it and, after
                            // the commit, to turn the returned status into MSIERR_INVALIDDATA.
                            var sErrStatus = MsiDllWrapper.MSIAPI.MsiViewModify(recordHandle,
                                MsiDllWrapper.MSIMODIFY.MSIMODIFY_INSERT, record);
                            if (sErrStatus != MsiDllWrapper.MSIDBERROR.MSIDBERROR_NOERROR)
                            {
                                Logger.Log(LogLevel.Error, "MSIDBERROR: '{0}'", sErrStatus);
                            }

                            MsiDllWrapper.MSIAPI.MsiCloseHandle(record);
                            MsiDllWrapper.MSIAPI.MsiViewClose(recordHandle);
                            MsiDllWrapper.MSIAPI.MsiCloseHandle(recordHandle);
                            Logger.Log(LogLevel.Trace, "MsiCloseHandle completed.");

                            // The commit runs even when the insert failed, and on success its
                            // status is what the method returns.
                            status = MsiDllWrapper.MSIAPI.MsiDatabaseCommit(hDatabase);
                            Logger.Log(LogLevel.Trace, "MsiDatabaseCommit completed.");
                            if (sErrStatus != MsiDllWrapper.MSIDBERROR.MSIDBERROR_NOERROR)
                            {
                                status = MsiDllWrapper.MSIERROR.MSIERR_INVALIDDATA;
                            }
                        }
                    }
                    // Any failure, including a failed OpenView or execute, is logged with the
                    // query, while a handle in error state returns MSIERR_INVALIDDATA without
                    // logging.
                    if (status != MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                    {
                        Logger.Log(LogLevel.Trace, string.Format("{0}", status));
                        FormatError(query, new StringBuilder(), BufSize);
                    }
                }

                return status;
            }
            catch (OutOfMemoryException)
            {
                FormatError(query, new StringBuilder(), BufSize);
                throw;
            }
        }

        /// <summary>
        /// An error in the string format.
        /// </summary>
        /// <param name="query"> Sql Query</param>
        /// <param name="sbResult"> result as string</param>
        /// <param name="bufSize"> size of buffer</param>
        /// <returns> Returns the status</returns>
        private static MSIERROR FormatError(string query, StringBuilder sbResult, uint bufSize)
        {
            // Formats the last MSI error record into sbResult and logs it with the query. With
            // bufSize at zero, the first MsiFormatRecord only reports the needed length, the ++
            // adds room for the terminating null, and the second call fills the buffer. Nothing is
            // logged unless that first call returns MSIERR_MORE_DATA and the second succeeds. The
            // status returned is the format call's, so callers that assign it replace their own
            // status with it.
            var recordHandle = MsiDllWrapper.MSIAPI.MsiGetLastErrorRecord();
            var status = MsiDllWrapper.MSIAPI.MsiFormatRecord(IntPtr.Zero, recordHandle, sbResult, ref bufSize);
            if (status == (MsiDllWrapper.MSIERROR.MSIERR_MORE_DATA))
            {
                bufSize++;
                sbResult.Capacity = (int)bufSize;
                status = MsiDllWrapper.MSIAPI.MsiFormatRecord(IntPtr.Zero, recordHandle, sbResult, ref bufSize);
                if (status == MsiDllWrapper.MSIERROR.MSIERR_NOERROR)
                {
                    Logger.Log(LogLevel.Error, ErrorFormatter.Format(sbResult.ToString()));
                    Logger.Log(LogLevel.Error, "Query: '{0}'", query);
                }
            }
            return status;
        }
    }
}
