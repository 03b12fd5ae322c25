// Stand-in for the COM object "WindowsInstaller.Installer" (Windows Installer automation), which Mono
// cannot create: the interop interfaces of Interop.WindowsInstaller.cs (Installer, Database, View,
// Record, SummaryInfo) implemented over the msi.dll functions through MSIAPI (on Linux these land on
// stubs/msi's libmsistub.so). InstallerFactory.Create() gives the COM object where COM can create it,
// else this stand-in; InstallerFactory.Release() releases either.
using System;
using System.Runtime.InteropServices;
using System.Text;
using VALVINEX.Common.MsiDllWrapper;
using FILETIME = VALVINEX.Common.MsiDllWrapper.FILETIME;

namespace WindowsInstaller
{
    /// <summary>
    /// Picks the Installer implementation at run time, so callers work only through the interop
    /// interfaces and need not know which one they got.
    /// </summary>
    public static class InstallerFactory
    {
        public static Installer Create()
        {
            try
            {
                // Only NotImplementedException selects MsiInstaller; any other failure of the
                // activation propagates to the caller.
                return Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer")) as Installer;
            }
            catch (NotImplementedException)
            {
                // No COM (Mono): "Unmanaged activation is not supported".
                return new MsiInstaller();
            }
        }

        public static void Release(object o)
        {
            // Pass every object from Create or from its methods here: a COM object has its
            // reference released, an MsiHandleObject closes its handle, and any other object,
            // MsiInstaller included, holds no handle and is left as it is.
            if (Marshal.IsComObject(o))
                Marshal.ReleaseComObject(o);
            else
                (o as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// An msi.dll handle, closed on Dispose or by the finalizer, as the COM object closes it on
    /// release.
    /// </summary>
    public abstract class MsiHandleObject : IDisposable
    {
        /// <summary>
        /// Internal rather than private so MsiView.Execute can hand a record's handle to msi.dll;
        /// zero means closed or never opened.
        /// </summary>
        internal IntPtr Handle;

        protected MsiHandleObject(IntPtr handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// Closes the handle of an object the caller never disposed, running on the finalizer
        /// thread.
        /// </summary>
        ~MsiHandleObject()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
                MSIAPI.MsiCloseHandle(Handle);
            // Zeroing after the close makes a second Dispose, or the finalizer after Dispose, a
            // no-op; SuppressFinalize also keeps a disposed object out of the finalizer queue.
            Handle = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Automation reports a failed call as a COMException; the msi.dll code is its error code.
        /// </summary>
        internal static void Check(MSIERROR result, string call)
        {
            // For example, a failing commit with code 1627 throws a COMException with the message
            // "Commit failed: msi.dll error 1627" and ErrorCode 1627, so code that catches the COM
            // object's exceptions catches these too.
            if (result != MSIERROR.ERROR_SUCCESS)
                throw new COMException(call + " failed: msi.dll error " + (uint)result, (int)result);
        }

        /// <summary>
        /// The shape of the msi.dll string getters: the buffer to fill and its size in characters,
        /// passed in and given back.
        /// </summary>
        internal delegate MSIERROR StringRead(StringBuilder buffer, ref uint size);

        /// <summary>
        /// Reads a string the msi.dll way: the length first, then a buffer one longer.
        /// </summary>
        internal static string ReadString(StringRead read, string call)
        {
            // Trace for "abc": the first call with size 0 reports ERROR_MORE_DATA and sets size to
            // 3, the length without the terminating null; the increment makes room for that null,
            // so the second call gets a capacity of 4. Any other first result skips the retry and
            // goes to Check.
            uint size = 0;
            var buffer = new StringBuilder(1);
            MSIERROR result = read(buffer, ref size);
            if (result == MSIERROR.ERROR_MORE_DATA)
            {
                buffer = new StringBuilder((int)++size);
                result = read(buffer, ref size);
            }
            Check(result, call);
            return buffer.ToString();
        }
    }

    public class MsiInstaller : Installer
    {
        public Database OpenDatabase(string DatabasePath, object OpenMode)
        {
            // OpenMode arrives as an object, as automation passes it, and is converted to a number
            // before the cast; the handle is wrapped only after Check passes, so a failed open
            // throws and leaves nothing to close.
            MsiHandleObject.Check(MSIAPI.MsiOpenDatabase(DatabasePath, (MSIDBOPEN)Convert.ToInt32(OpenMode), out IntPtr handle), "OpenDatabase");
            return new MsiDatabase(handle);
        }

        public Record CreateRecord(int Count)
        {
            // MsiCreateRecord returns the handle itself rather than an error code, so nothing is
            // checked here.
            return new MsiRecord(MSIAPI.MsiCreateRecord((uint)Count));
        }
    }

    public class MsiDatabase : MsiHandleObject, Database
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern MSIERROR MsiDatabaseExport(IntPtr hDatabase, string szTableName, string szFolderPath, string szFileName);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern MSIERROR MsiDatabaseImport(IntPtr hDatabase, string szFolderPath, string szFileName);

        public MsiDatabase(IntPtr handle) : base(handle)
        {
        }

        public View OpenView(string Sql)
        {
            Check(MSIAPI.MsiDatabaseOpenView(Handle, Sql, out IntPtr view), "OpenView");
            return new MsiView(view);
        }

        /// <summary>
        /// The result is cast and returned without Check, so a failed lookup comes back as a
        /// condition value instead of an exception.
        /// </summary>
        public MsiEvaluateCondition this[string Table] => (MsiEvaluateCondition)MSIAPI.MsiDatabaseIsTablePersistent(Handle, Table);

        public void Commit() => Check(MSIAPI.MsiDatabaseCommit(Handle), "Commit");

        public void Import(string Folder, string File) => Check(MsiDatabaseImport(Handle, Folder, File), "Import");

        public void Export(string Table, string Folder, string File) => Check(MsiDatabaseExport(Handle, Table, Folder, File), "Export");

        public SummaryInfo get_SummaryInformation(int UpdateCount = 0)
        {
            // The null path selects the summary stream of this open database; the update count is
            // passed through as given.
            Check(MSIAPI.MsiGetSummaryInformation(Handle, null, (uint)UpdateCount, out IntPtr summary), "SummaryInformation");
            return new MsiSummaryInfo(summary);
        }
    }

    public class MsiView : MsiHandleObject, View
    {
        public MsiView(IntPtr handle) : base(handle)
        {
        }

        public void Execute(Record Params = null)
        {
            // A null Params passes a zero handle, which msi.dll takes as a query with no
            // parameters.
            Check(MSIAPI.MsiViewExecute(Handle, (Params as MsiRecord)?.Handle ?? IntPtr.Zero), "Execute");
        }

        /// <summary>
        /// The next row, or null after the last one.
        /// </summary>
        public Record Fetch()
        {
            IntPtr record = IntPtr.Zero;
            MSIERROR result = MSIAPI.MsiViewFetch(Handle, ref record);
            // The end of the rows is tested before Check, so a loop can call Fetch until it gets
            // null without catching anything.
            if (result == MSIERROR.ERROR_NO_MORE_ITEMS)
                return null;
            Check(result, "Fetch");
            return new MsiRecord(record);
        }

        public void Close() => Check(MSIAPI.MsiViewClose(Handle), "Close");

        public Record this[MsiColumnInfo Info]
        {
            get
            {
                IntPtr record = IntPtr.Zero;
                // The MsiColumnInfo value is cast straight to MSICOLINFO, so both enums must use
                // the same numbers.
                Check(MSIAPI.MsiViewGetColumnInfo(Handle, (MSICOLINFO)Info, ref record), "ColumnInfo");
                return new MsiRecord(record);
            }
        }
    }

    public class MsiRecord : MsiHandleObject, Record
    {
        public MsiRecord(IntPtr handle) : base(handle)
        {
        }

        public string this[int Field]
        {
            // The indexer always reads and writes the string form of the field.
            get => get_StringData(Field);
            set => set_StringData(Field, value);
        }

        public string get_StringData(int Field)
        {
            // The lambda captures Handle and Field so ReadString can call MsiRecordGetString twice
            // with different buffers.
            return ReadString((StringBuilder sb, ref uint size) => MSIAPI.MsiRecordGetString(Handle, (uint)Field, sb, ref size), "StringData");
        }

        public void set_StringData(int Field, string p1) => Check(MSIAPI.MsiRecordSetString(Handle, (uint)Field, p1), "StringData");

        public bool get_IsNull(int Field) => MSIAPI.MsiRecordIsNull(Handle, (uint)Field);

        /// <summary>
        /// MsiRecordGetInteger gives the value itself with no error code, so unlike the setter it
        /// is not checked.
        /// </summary>
        public int get_IntegerData(int Field) => MSIAPI.MsiRecordGetInteger(Handle, (uint)Field);

        public void set_IntegerData(int Field, int p1) => Check(MSIAPI.MsiRecordSetInteger(Handle, (uint)Field, p1), "IntegerData");

        public int FieldCount => (int)MSIAPI.MsiRecordGetFieldCount(Handle);
    }

    public class MsiSummaryInfo : MsiHandleObject, SummaryInfo
    {
        public MsiSummaryInfo(IntPtr handle) : base(handle)
        {
        }

        /// <summary>
        /// The value as automation gives it: an int, a string, a DateTime, or null when empty.
        /// </summary>
        public object get_Property(int Pid)
        {
            // The out and ref arguments fill these locals on each of ReadString's calls, so once
            // it returns they hold the results of the last call, next to text.
            PropertyDataTypes type = 0;
            int value = 0;
            FILETIME time = new FILETIME();
            string text = ReadString((StringBuilder sb, ref uint size) =>
                MSIAPI.MsiSummaryInfoGetProperty(Handle, (StandardSummaryProperty)Pid, out type, out value, ref time, sb, ref size), "Property");
            // Only the type that msi.dll reports decides which output is returned; for a VT_I4
            // property the value is returned even though text was read as well.
            switch (type)
            {
                case PropertyDataTypes.VT_I2:
                case PropertyDataTypes.VT_I4:
                    return value;
                case PropertyDataTypes.VT_LPSTR:
                    return text;
                case PropertyDataTypes.VT_FILETIME:
                    return time.DateTimeUtc.ToLocalTime();
                default:
                    // Any other type, such as an empty property, gives null.
                    return null;
            }
        }
    }
}
