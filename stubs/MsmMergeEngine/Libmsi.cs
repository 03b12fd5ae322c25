// Stands in for the database work of mergemod.dll (the merge engine): Debian's libmsi (libmsi0) through P/Invoke.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MsmMergeEngine
{
    internal static class Libmsi
    {
        private const string Lib = "libmsi.so.0", GLib = "libglib-2.0.so.0", GObject = "libgobject-2.0.so.0", Gio = "libgio-2.0.so.0";
        public const uint ReadOnly = 1, Transact = 4;

        [DllImport(Lib)] private static extern IntPtr libmsi_database_new(string path, uint flags, string persist, out IntPtr error);
        [DllImport(Lib)] private static extern IntPtr libmsi_database_get_primary_keys(IntPtr db, string table, out IntPtr error);
        [DllImport(Lib)] private static extern bool libmsi_database_merge(IntPtr db, IntPtr merge, string table, out IntPtr error);
        [DllImport(Lib)] private static extern bool libmsi_database_commit(IntPtr db, out IntPtr error);
        [DllImport(Lib)] private static extern IntPtr libmsi_query_new(IntPtr db, string query, out IntPtr error);
        [DllImport(Lib)] private static extern bool libmsi_query_execute(IntPtr query, IntPtr record, out IntPtr error);
        [DllImport(Lib)] private static extern IntPtr libmsi_query_fetch(IntPtr query, out IntPtr error);
        [DllImport(Lib)] private static extern IntPtr libmsi_query_get_column_info(IntPtr query, int info, out IntPtr error);
        [DllImport(Lib)] private static extern IntPtr libmsi_record_new(uint count);
        [DllImport(Lib)] private static extern bool libmsi_record_set_string(IntPtr record, uint field, string value);
        [DllImport(Lib)] private static extern uint libmsi_record_get_field_count(IntPtr record);
        [DllImport(Lib)] private static extern IntPtr libmsi_record_get_string(IntPtr record, uint field);
        [DllImport(Lib)] private static extern bool libmsi_record_is_null(IntPtr record, uint field);
        [DllImport(Lib)] private static extern IntPtr libmsi_record_get_stream(IntPtr record, uint field);
        [DllImport(Gio)] private static extern bool g_input_stream_read_all(IntPtr stream, byte[] buffer, UIntPtr count, out UIntPtr read, IntPtr cancellable, out IntPtr error);
        [DllImport(GObject)] private static extern void g_object_unref(IntPtr obj);
        [DllImport(GLib)] private static extern void g_free(IntPtr mem);
        [DllImport(GLib)] private static extern void g_error_free(IntPtr error);

        public static IntPtr Open(string path, uint flags)
        {
            var db = Check(libmsi_database_new(path, flags, null, out var error), error);
            // libmsi answers a file it can't open with no database and no error; the engine fails there.
            if (db == IntPtr.Zero)
                throw new COMException("Can not open database '" + path + "'", unchecked((int)0x80004005));
            return db;
        }

        /// <summary>The names of the table's primary key columns.</summary>
        public static string[] PrimaryKeys(IntPtr db, string table)
        {
            var record = Check(libmsi_database_get_primary_keys(db, table, out var error), error);
            try
            {
                return Strings(record);
            }
            finally
            {
                Unref(ref record);
            }
        }

        public static void Unref(ref IntPtr obj)
        {
            if (obj != IntPtr.Zero)
                g_object_unref(obj);
            obj = IntPtr.Zero;
        }

        public static void Commit(IntPtr db)
        {
            Check(libmsi_database_commit(db, out var error), error);
        }

        /// <summary>Merges <paramref name="merge"/>'s tables into <paramref name="db"/>; false on conflicts, listed in <paramref name="errorTable"/>.</summary>
        public static bool Merge(IntPtr db, IntPtr merge, string errorTable)
        {
            var merged = libmsi_database_merge(db, merge, errorTable, out var error);
            if (error != IntPtr.Zero)
                g_error_free(error);
            return merged;
        }

        /// <summary>Runs a query with its values as parameters and returns the rows it fetches.</summary>
        public static List<string[]> Query(IntPtr db, string sql, params string[] values)
        {
            var rows = new List<string[]>();
            var query = Check(libmsi_query_new(db, sql, out var error), error);
            var parameters = values.Length == 0 ? IntPtr.Zero : libmsi_record_new((uint)values.Length);
            try
            {
                for (var i = 0; i < values.Length; i++)
                    libmsi_record_set_string(parameters, (uint)i + 1, values[i]);
                Check(libmsi_query_execute(query, parameters, out error), error);
                IntPtr record;
                string[] types = null;
                while (sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) && (record = libmsi_query_fetch(query, out error)) != IntPtr.Zero)
                {
                    if (types == null)
                    {
                        var info = Check(libmsi_query_get_column_info(query, 1, out error), error);
                        types = Strings(info);
                        Unref(ref info);
                    }
                    rows.Add(Strings(record, types));
                    g_object_unref(record);
                }
                if (error != IntPtr.Zero)
                    g_error_free(error);
            }
            finally
            {
                Unref(ref parameters);
                Unref(ref query);
            }
            return rows;
        }

        /// <summary>The record's fields as text; a stream column's (type v) as its data in Base64, so rows compare by it.</summary>
        private static string[] Strings(IntPtr record, string[] types = null)
        {
            var row = new string[libmsi_record_get_field_count(record)];
            for (var i = 0; i < row.Length; i++)
            {
                if (types != null && char.ToLowerInvariant(types[i][0]) == 'v')
                {
                    row[i] = libmsi_record_is_null(record, (uint)i + 1) ? "" : Stream(record, (uint)i + 1);
                    continue;
                }
                var text = libmsi_record_get_string(record, (uint)i + 1);
                row[i] = Marshal.PtrToStringAnsi(text);
                g_free(text);
            }
            return row;
        }

        private static string Stream(IntPtr record, uint field)
        {
            var stream = libmsi_record_get_stream(record, field);
            try
            {
                var data = new System.IO.MemoryStream();
                var buffer = new byte[65536];
                UIntPtr read;
                do
                {
                    Check(g_input_stream_read_all(stream, buffer, (UIntPtr)buffer.Length, out read, IntPtr.Zero, out var error), error);
                    data.Write(buffer, 0, (int)read);
                }
                while ((int)read == buffer.Length);
                return Convert.ToBase64String(data.ToArray());
            }
            finally
            {
                Unref(ref stream);
            }
        }

        private static T Check<T>(T result, IntPtr error)
        {
            if (error == IntPtr.Zero)
                return result;
            var message = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(error, 8));
            g_error_free(error);
            throw new COMException(message, unchecked((int)0x80004005));
        }
    }
}
