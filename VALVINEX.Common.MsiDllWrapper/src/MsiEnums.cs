using System;

namespace VALVINEX.Common.MsiDllWrapper
{
    #region const

    /// <summary>
    /// Flags for MsiOpenDatabase.
    /// </summary>
    public enum MSIDBOPEN
    {
        /// <summary>
        /// Open database read-only, no persistent changes.
        /// </summary>
        MSIDBOPEN_READONLY = 0,
        /// <summary>
        /// Open database read/write in transaction mode.
        /// </summary>
        MSIDBOPEN_TRANSACT = 1,
        /// <summary>
        /// Open database direct, read/write without transaction.
        /// </summary>
        MSIDBOPEN_DIRECT = 2,
        /// <summary>
        /// Create new database, transact mode read/write.
        /// </summary>
        MSIDBOPEN_CREATE = 3,
        /// <summary>
        /// Create new database, direct mode read/write.
        /// </summary>
        MSIDBOPEN_CREATEDIRECT = 4,
        /// <summary>
        /// Indicates a read-only patch file.
        /// </summary>
        MSIDBOPEN_PATCHFILE = 32
    }
    
    /// <summary>
    /// Result of MsiGetDatabaseState; write means the database has uncommitted changes.
    /// </summary>
    public enum MSIDBSTATE
    {
        MSIDBSTATE_ERROR = -1,          //Invalid handle
        MSIDBSTATE_READ = 0,            //Database open read-only
        MSIDBSTATE_WRITE = 1            //Database open read-write, dirty
    }

    /// <summary>
    /// Result of MsiDatabaseIsTablePersistent; NONE means the table does not exist and ERROR means
    /// the call failed.
    /// </summary>
    public enum MSICONDITION
    {
        MSICONDITION_FALSE = 0,
        MSICONDITION_TRUE = 1,
        MSICONDITION_NONE = 2,
        MSICONDITION_ERROR = 3
    }

    //Reference: http://msdn.microsoft.com/en-us/library/windows/desktop/aa368621(v=vs.85).aspx

    /// <summary>
    /// Error codes of view methods.
    /// </summary>
    public enum MSIDBERROR
    {
        #region ERROR CODES: Not including internal errors

        /// <summary>
        /// One or more of the arguments are invalid.
        /// </summary>
        MSIDBERROR_INVALIDARG = -3,
        /// <summary>
        /// More data is available.
        /// </summary>
        MSIDBERROR_MOREDATA = -2,
        /// <summary>
        /// Function failed, but no call to SetLastError was made to indicate the exact error.
        /// </summary>
        MSIDBERROR_FUNCTIONERROR = -1,
        /// <summary>
        /// No error.
        /// </summary>
        MSIDBERROR_NOERROR = 0,
        /// <summary>
        /// Duplicate key.
        /// </summary>
        MSIDBERROR_DUPLICATEKEY = 1,
        /// <summary>
        /// Required data is missing.
        /// </summary>
        MSIDBERROR_REQUIRED = 2,
        /// <summary>
        /// Foreign key points to non-existent row.
        /// </summary>
        MSIDBERROR_BADLINK = 3,
        /// <summary>
        /// Integer overflow.
        /// </summary>
        MSIDBERROR_OVERFLOW = 4,
        /// <summary>
        /// Integer underflow.
        /// </summary>
        MSIDBERROR_UNDERFLOW = 5,
        /// <summary>
        /// Value is not in table.
        /// </summary>
        MSIDBERROR_NOTINSET = 6,
        /// <summary>
        /// Invalid version string.
        /// </summary>
        MSIDBERROR_BADVERSION = 7,
        /// <summary>
        /// Invalid case in string.
        /// </summary>
        MSIDBERROR_BADCASE = 8,
        /// <summary>
        /// Invalid GUID.
        /// </summary>
        MSIDBERROR_BADGUID = 9,
        /// <summary>
        /// Invalid wildcard filename.
        /// </summary>
        MSIDBERROR_BADWILDCARD = 10,
        /// <summary>
        /// Bad identifier.
        /// </summary>
        MSIDBERROR_BADIDENTIFIER = 11,
        /// <summary>
        /// Bad language ID(s).
        /// </summary>
        MSIDBERROR_BADLANGUAGE = 12,
        /// <summary>
        /// Invalid filename.
        /// </summary>
        MSIDBERROR_BADFILENAME = 13,
        /// <summary>
        /// Invalid path.
        /// </summary>
        MSIDBERROR_BADPATH = 14,
        /// <summary>
        /// Bad conditional statement.
        /// </summary>
        MSIDBERROR_BADCONDITION = 15,
        /// <summary>
        /// Bad format string.
        /// </summary>
        MSIDBERROR_BADFORMATTED = 16,
        /// <summary>
        /// UIText table has no Control row in the UISequence table.
        /// </summary>
        MSIDBERROR_BADTEMPLATE = 17,
        /// <summary>
        /// Invalid default directory.
        /// </summary>
        MSIDBERROR_BADDEFAULTDIR = 18,
        /// <summary>
        /// Registry path key is improperly formatted.
        /// </summary>
        MSIDBERROR_BADREGPATH = 19,
        /// <summary>
        /// Invalid custom source.
        /// </summary>
        MSIDBERROR_BADCUSTOMSOURCE = 20,
        /// <summary>
        /// Invalid property.
        /// </summary>
        MSIDBERROR_BADPROPERTY = 21,
        /// <summary>
        /// Missing required data or content.
        /// </summary>
        MSIDBERROR_MISSINGDATA = 22,
        /// <summary>
        /// Invalid category value.
        /// </summary>
        MSIDBERROR_BADCATEGORY = 23,
        /// <summary>
        /// Invalid key table.
        /// </summary>
        MSIDBERROR_BADKEYTABLE = 24,
        /// <summary>
        /// Invalid max/min values.
        /// </summary>
        MSIDBERROR_BADMAXMINVALUES = 25,
        /// <summary>
        /// Cab. not in Media table.
        /// </summary>
        MSIDBERROR_BADCABINET = 26,
        /// <summary>
        /// Shortcut referenced a file table entry which does not exist.
        /// </summary>
        MSIDBERROR_BADSHORTCUT = 27,
        /// <summary>
        /// String exceeds maximum length.
        /// </summary>
        MSIDBERROR_STRINGOVERFLOW = 28,
        /// <summary>
        /// Localizable column is defined as integer.
        /// </summary>
        MSIDBERROR_BADLOCALIZEATTRIB = 29

        #endregion ERROR CODES: Not including internal errors
    }
    #endregion
}
