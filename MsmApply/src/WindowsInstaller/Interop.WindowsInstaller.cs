/*
 * Declares the Windows Installer automation objects so the program can call them late-bound
 * through IDispatch. An Installer opens a Database from a path and makes Records. A Database opens
 * a View from SQL text. The View is run with Execute, read with Fetch into Records, and then
 * closed. A Database can also move tables to and from text files with Import and Export, read its
 * summary information, and write pending changes with Commit.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    /// <summary>
    /// Only the members this program calls are declared; the DispId values must match the Windows
    /// Installer automation interface for late-bound calls to reach the right member.
    /// </summary>
    [Guid("000C1090-0000-0000-C000-000000000046")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Installer
    {
        /// <summary>
        /// OpenMode is marshalled as a VARIANT, so any boxed value can be passed, such as an
        /// MsiOpenDatabaseMode member.
        /// </summary>
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Database OpenDatabase(
            [In] [MarshalAs(UnmanagedType.BStr)] string DatabasePath,
            [In] [MarshalAs(UnmanagedType.Struct)] object OpenMode);

        /// <summary>
        /// A record made here can be passed as the Params of View.Execute. Its fields, numbered
        /// from 1, fill the view's ? markers in order.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Record CreateRecord([In] int Count);
    }

    [Guid("000C109D-0000-0000-C000-000000000046")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Database
    {
        /// <summary>
        /// The returned view yields no rows until Execute is called on it.
        /// </summary>
        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Interface)]
        View OpenView([In] [MarshalAs(UnmanagedType.BStr)] string Sql);

        /// <summary>
        /// Index 12 returns whether a table exists and persists, as an evaluation value rather than
        /// a boolean.
        /// </summary>
        [IndexerName("TablePersistent")]
        [DispId(12)]
        MsiEvaluateCondition this[[In] [MarshalAs(UnmanagedType.BStr)] string Table]
        {
            [DispId(12)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)] get;
        }

        /// <summary>
        /// Changes made through a transacted database are written out only by this call.
        /// </summary>
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        void Commit();

        /// <summary>
        /// Loads a table from the text archive File inside Folder. It is the counterpart of Export.
        /// </summary>
        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        void Import([In] [MarshalAs(UnmanagedType.BStr)] string Folder, [In] [MarshalAs(UnmanagedType.BStr)] string File);

        /// <summary>
        /// Writes the named Table as a text archive File inside Folder, which Import can read back.
        /// </summary>
        [DispId(7)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        void Export([In] [MarshalAs(UnmanagedType.BStr)] string Table, [In] [MarshalAs(UnmanagedType.BStr)] string Folder, [In] [MarshalAs(UnmanagedType.BStr)] string File);

        /// <summary>
        /// UpdateCount is the largest number of properties the caller may change. The default of 0
        /// opens the summary information for reading only.
        /// </summary>
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Interface)]
        SummaryInfo get_SummaryInformation([In] int UpdateCount = 0);
    }

    [Guid("000C109C-0000-0000-C000-000000000046")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface View
    {
        /// <summary>
        /// Params defaults to null for queries without parameters.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        void Execute(
            [In] [MarshalAs(UnmanagedType.Interface)]
            Record Params = null);

        /// <summary>
        /// Fetch returns null when there are no more rows, which ends the read loops.
        /// </summary>
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Record Fetch();

        /// <summary>
        /// Releases the view's result set, so a view must be closed before it is executed again.
        /// </summary>
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        void Close();

        /// <summary>
        /// Returns one record with one field per column of the view. The fields hold either the
        /// column names or the column type codes, as selected by Info.
        /// </summary>
        [IndexerName("ColumnInfo")]
        [DispId(5)]
        Record this[[In] MsiColumnInfo Info]
        {
            [DispId(5)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [Guid("000C1093-0000-0000-C000-000000000046")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Record
    {
        /// <summary>
        /// Fields are numbered from 1; string and integer access share DispId 1 and 2 respectively
        /// through property-style methods.
        /// </summary>
        [DispId(1)]
        string this[[In] int Field]
        {
            [DispId(1)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(1)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            [param: In] [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// These are method forms of the Field indexer under the same DispId 1, so record[i] and
        /// get_StringData(i) reach the same member.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string get_StringData([In] int Field);

        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        void set_StringData([In] int Field, [In] [MarshalAs(UnmanagedType.BStr)] string p1);

        /// <summary>
        /// Tells an empty field apart from one holding a value, which the string and integer reads
        /// alone do not make clear.
        /// </summary>
        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        bool get_IsNull([In] int Field);

        /// <summary>
        /// Reads the field as a number through DispId 2, separate from the string access on DispId
        /// 1.
        /// </summary>
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        int get_IntegerData([In] int Field);

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        void set_IntegerData([In] int Field, int p1);

        /// <summary>
        /// DispId 0 makes this the default member of the record.
        /// </summary>
        [DispId(0)]
        int FieldCount
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
            get;
        }
    }

    [Guid("000C109B-0000-0000-C000-000000000046")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface SummaryInfo
    {
        /// <summary>
        /// The result comes back as a VARIANT, so its type depends on which property Pid names.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object get_Property([In] int Pid);
    }

    /// <summary>
    /// Implicit numbering gives Names the value 0 and Types the value 1.
    /// </summary>
    public enum MsiColumnInfo
    {
        msiColumnInfoNames,
        msiColumnInfoTypes
    }

    public enum MsiOpenDatabaseMode
    {
        /// <summary>
        /// Values follow the automation enumeration: read-only is 0, and the patch flag is 32.
        /// </summary>
        msiOpenDatabaseModeReadOnly,
        /// <summary>
        /// By implicit numbering Transact is 1, Direct is 2, Create is 3 and CreateDirect is 4.
        /// </summary>
        msiOpenDatabaseModeTransact,
        msiOpenDatabaseModeDirect,
        msiOpenDatabaseModeCreate,
        msiOpenDatabaseModeCreateDirect,
        /// <summary>
        /// This is a flag with its own value of 32, outside the run of 0 to 4 used by the modes
        /// above.
        /// </summary>
        msiOpenDatabaseModePatchFile = 32
    }

    public enum MsiEvaluateCondition
    {
        msiEvaluateConditionFalse,
        /// <summary>
        /// Only True, value 1, counts as a present table in GetMsmLanguage.
        /// </summary>
        msiEvaluateConditionTrue,
        /// <summary>
        /// By implicit numbering None is 2 and Error is 3, so neither of them equals True.
        /// </summary>
        msiEvaluateConditionNone,
        msiEvaluateConditionError
    }
}
