using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VALVINEX.Common.MsiDllWrapper
{
    #region MSI API WRAPPER

    /// <summary>
    /// Contains definitions for accessing the Windows Installer API.
    /// </summary>
    public class MSIAPI
    {
        #region const declaration

        /// <summary>
        /// By  default, MSI stores this value in an integer column if the value is null.
        /// </summary>
        public const int MSI_NULL_INTEGER = unchecked((int)0x80000000);

        #endregion const declaration

        #region MSI main-linked method declaration

        //Database methods
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiOpenDatabase(
            [MarshalAs(UnmanagedType.LPTStr)]string szDatabasePath,
            MSIDBOPEN szPersist,
            out IntPtr phDatabase);

        /// <summary>
        /// An invalid handle is reported as MSIDBSTATE_ERROR, not through an error code.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIDBSTATE MsiGetDatabaseState(IntPtr hDatabase);

        /// <summary>
        /// Returns a condition value, not an error code, so check for both MSICONDITION_NONE and
        /// MSICONDITION_ERROR.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSICONDITION MsiDatabaseIsTablePersistent(
            IntPtr hDatabase, [MarshalAs(UnmanagedType.LPTStr)]string szTableName);

        /// <summary>
        /// The primary-key record comes back through hRecord, and the caller must free it with
        /// MsiCloseHandle.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiDatabaseGetPrimaryKeys(
            IntPtr hDatabase, [MarshalAs(UnmanagedType.LPTStr)]string szTableName, ref IntPtr hRecord);

        /// <summary>
        /// The view handle must be closed with MsiCloseHandle, and MsiViewClose must also be called
        /// before the view is executed again.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiDatabaseOpenView(
            IntPtr hDatabase, [MarshalAs(UnmanagedType.LPTStr)]string szQuery, out IntPtr phView);

        //View methods
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiViewExecute(IntPtr hView, IntPtr hRecord);

        /// <summary>
        /// Each fetch gives back a new record handle that the caller owns; the end of the rows is
        /// signalled by the return code, not by a zero handle.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiViewFetch(IntPtr hView, ref IntPtr hRecord);

        /// <summary>
        /// Returns MSIDBERROR rather than MSIERROR, so a failure shows up as one of the view error
        /// codes.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIDBERROR MsiViewModify(IntPtr hView, MSIMODIFY eModifyMode, IntPtr hRecord);

        /// <summary>
        /// MSICOLINFO_TYPES gives type strings such as "s72" or "I2", which MSIColumnInfo parses.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiViewGetColumnInfo(IntPtr hView, MSICOLINFO eColumnInfo, ref IntPtr hRecord);        

        //Record methods
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr MsiCreateRecord(uint cParams);

        /// <summary>
        /// Field 0 is not included in the count; data fields are numbered from 1.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiRecordGetFieldCount(IntPtr hRecord);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiRecordDataSize(IntPtr hRecord, uint iField);

        /// <summary>
        /// A null integer field reads back as MSI_NULL_INTEGER, not as zero.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern int MsiRecordGetInteger(IntPtr hRecord, uint iField);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiRecordSetInteger(IntPtr hRecord, uint iField, int iValue);

        /// <summary>
        /// When the buffer is null and the size is 0, the call only reports the length without the
        /// terminator; the second call needs one extra character.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiRecordGetString(IntPtr record, uint field, StringBuilder szValueBuf, ref uint pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiRecordSetString(IntPtr record, uint field, string szValue);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern bool MsiRecordIsNull(IntPtr record, uint field);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiViewClose(IntPtr hView);

        /// <summary>
        /// The native side cannot grow the name buffer; pcchBuf must not be larger than the
        /// StringBuilder's capacity.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiViewGetError(
            IntPtr hView, StringBuilder szColumnNameBuffer, ref uint pcchBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr MsiGetLastErrorRecord();

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiDatabaseCommit(IntPtr hDatabase);

        /// <summary>
        /// Every database, view, record and summary handle from these imports must be released
        /// here, or it stays open.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiCloseHandle(IntPtr hAny);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiGetFileHash(string szFilePath, uint dwOptions,
            ref MSIFILEHASHINFO pHash);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiFormatRecord(
            IntPtr hInstall, IntPtr hRecord, StringBuilder szResultBuf, ref uint pcchResultBuf);        

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiRecordSetStream(IntPtr hRecord, uint iField, string szFilePath);        

        /// <summary>Reads a field's stream on from the last read; a null buffer gives the count of bytes left.</summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiRecordReadStream(IntPtr hRecord, uint iField, [Out] byte[] szDataBuf, ref uint pcbDataBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiGetSummaryInformation(
            IntPtr hDatabase, [MarshalAs(UnmanagedType.LPTStr)]string szDatabasePath, uint uiUpdateCount, out IntPtr phSummaryInfo);

        /// <summary>
        /// Which of iValue, pftValue and szValue is read depends on uiDataType; pftValue is passed
        /// by reference even when it is not used.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiSummaryInfoSetProperty(
            IntPtr hSummaryInfo, StandardSummaryProperty uiProperty, PropertyDataTypes uiDataType,
            int iValue, ref FILETIME pftValue, [MarshalAs(UnmanagedType.LPTStr)]string szValue);

        /// <summary>
        /// Call once with a small cchValueBuf to learn the string length, then again with a buffer
        /// of that length plus one.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiSummaryInfoGetProperty(
            IntPtr hSummaryInfo, StandardSummaryProperty uiProperty, out PropertyDataTypes uiDataType,
            out int iValue, ref FILETIME pftValue, StringBuilder szValueBuf, ref uint cchValueBuf);

        /// <summary>
        /// Changes to summary information are written only by this call; closing the handle without
        /// it drops them.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiSummaryInfoPersist(IntPtr hSummaryInfo);

        /// <summary>
        /// The outputs are written into the caller's char arrays, which need room for a GUID or a
        /// feature name plus its terminator; the overload below takes StringBuilder instead.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiGetShortcutTarget(
            string szShortcutTarget, [Out]char[] szProductCode,
            [Out]char[] szFeatureId, [Out]char[] szComponentCode);

        /// <summary>
        /// This overload returns the state as a raw number; the overload below returns the same
        /// value typed as InstallState.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern UInt32 MsiGetComponentPath(
            string szProduct, string szComponent, [Out]char[] lpPathBuf, ref int pcchBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiGetProductInfo(
            string szProduct, string szProperty, [MarshalAs(UnmanagedType.LPTStr), Out]StringBuilder lpValueBuf, ref int pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiGetSourcePath(
            IntPtr hInstall, [MarshalAs(UnmanagedType.LPTStr)]string szFolder, [MarshalAs(UnmanagedType.LPTStr), Out]StringBuilder szPathBuf, ref uint pcchPathBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiOpenPackage(
            [MarshalAs(UnmanagedType.LPTStr)]string szProduct, out IntPtr hProduct);

        /// <summary>
        /// Modifies a database by applying a transform stored as an IStorage object.
        /// The transform must be applied to a product database in order for the product to properly switch operating modes.
        /// </summary>
        /// <param name="hDatabase">The installer database handle(to be modified).</param>
        /// <param name="szTransformFile">A transform IStorage OLE structured storage object.</param>
        /// <param name="iErrorConditions">Specifies which, if any, error conditions are ignored.</param>
        /// <returns>This function returns ERROR_SUCCESS if it successfully modifies the database. </returns>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiDatabaseApplyTransform(
            IntPtr hDatabase, string szTransformFile, int iErrorConditions);

        /// <summary>
        /// Compares two databases and generates a transform.
        /// </summary>
        /// <param name="hDatabase">An open database handle of a database saving the changes.</param>
        /// <param name="hDatabaseReference">An open database handle of the reference database.</param>
        /// <param name="szTransformFile">The contains the transform data that can be applied to a database to put it into the same state as the currently open hReferenceDb database.</param>
        /// <param name="iReserved1">Reserved-for-future.</param>
        /// <param name="iReserved2">Reserved-for-future.</param>
        /// <returns>Returns ERROR_SUCCESS if the function succeeds. Otherwise, it returns an error code.</returns>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiDatabaseGenerateTransform(
            IntPtr hDatabase, IntPtr hDatabaseReference, string szTransformFile, int iReserved1 = 0, int iReserved2 = 0);

        //Reference: http://msdn.microsoft.com/en-us/library/windows/desktop/aa369329(v=vs.85).aspx
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern MSIERROR MsiCreateTransformSummaryInfo(
            IntPtr hDatabase, IntPtr hDatabaseReference, string szTransformFile,
            MsiTransformError iErrorConditions, MsiTransformValidate iValidation);

        /// <summary>
        /// Each StringBuilder needs room for a GUID plus its terminator, because no length is
        /// passed in.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern int MsiGetShortcutTarget(
            [MarshalAs(UnmanagedType.LPTStr)]string targetFile,
            [MarshalAs(UnmanagedType.LPTStr)]StringBuilder productCode,
            [MarshalAs(UnmanagedType.LPTStr)]StringBuilder featureId,
            [MarshalAs(UnmanagedType.LPTStr)]StringBuilder componentCode);

        /// <summary>
        /// A return of MoreData means componentPathBufferSize was too small and now holds the
        /// length that is needed.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern InstallState MsiGetComponentPath(
            [MarshalAs(UnmanagedType.LPTStr)]string productCode,
            [MarshalAs(UnmanagedType.LPTStr)]string componentCode,
            [MarshalAs(UnmanagedType.LPTStr)]StringBuilder componentPath,
            ref int componentPathBufferSize);

        // Helper
        [DllImport("kernel32")]
        public static extern void GetSystemTimeAsFileTime(ref FILETIME lpSystemTimeAsFileTime);

        /// <summary>
        /// The first parameter is the UTC input and the second is the local output, even though the
        /// names suggest the opposite.
        /// </summary>
        [DllImport("kernel32")]
        public static extern bool FileTimeToLocalFileTime(
            ref FILETIME lpLocalFileTime,
            ref FILETIME lpFileTime
            );

        [DllImport("kernel32")]
        public static extern bool GetFileTime(
            IntPtr hFile,
            ref FILETIME lpCreationTime,
            ref FILETIME lpLastAccessTime,
            ref FILETIME lpLastWriteTime
            );

        /// <summary>
        /// The path is marshaled as ANSI, so names with characters outside the code page may not
        /// open; a failure returns INVALID_HANDLE_VALUE, not zero.
        /// </summary>
        [DllImport("kernel32")]
        public static extern IntPtr CreateFile(
            [MarshalAs(UnmanagedType.LPStr)]string fileNameref,
            uint dwDesiredAccess,
            uint dwShareMode,
            uint LPSECURITY_ATTRIBUTES,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// If the buffer is too small, the return value is the length needed rather than the number
        /// of characters written.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetLongPathName(
            [MarshalAs(UnmanagedType.LPTStr)]string path,
            [MarshalAs(UnmanagedType.LPTStr)]StringBuilder longPath,
            int longPathLength
            );

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)]string path,
            [MarshalAs(UnmanagedType.LPTStr)]StringBuilder shortPath,
            int shortPathLength);
        #endregion MSI main-linked method declaration
    }

    #endregion MSI API WRAPPER

}
