/*
 * Holds the msi.dll return codes as unsigned numbers, so a result is compared by value and a test
 * against any alias of a code matches the same result. Because aliases share one value, formatting
 * such a value with ToString may give any one of its names.
 */
namespace VALVINEX.Common.MsiDllWrapper
{
    /// <summary>
    /// Return codes of the Windows Installer functions (Win32 error codes). The callers of the
    /// different layers name the same codes differently, so each code carries its aliases.
    /// </summary>
    public enum MSIERROR : uint
    {
        ERROR_SUCCESS = 0,
        SUCCESS = ERROR_SUCCESS,
        Success = ERROR_SUCCESS,
        MSI_SUCCESS = ERROR_SUCCESS,
        MSIERROR_NONE = ERROR_SUCCESS,
        MSIERR_NOERROR = ERROR_SUCCESS,

        ERROR_FILE_NOT_FOUND = 2,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_HANDLE = 6,

        ERROR_INVALID_DATA = 13,
        MSIERR_INVALIDDATA = ERROR_INVALID_DATA,

        ERROR_INVALID_PARAMETER = 87,

        ERROR_NO_DATA = 232,

        /// <summary>
        /// ReadString retries with a larger buffer when a call returns this code.
        /// </summary>
        ERROR_MORE_DATA = 234,
        MORE_DATA = ERROR_MORE_DATA,
        MoreData = ERROR_MORE_DATA,
        MSIERR_MORE_DATA = ERROR_MORE_DATA,

        /// <summary>
        /// MsiView.Fetch turns this code into a null row instead of an exception.
        /// </summary>
        ERROR_NO_MORE_ITEMS = 259,
        NO_MORE_ITEMS = ERROR_NO_MORE_ITEMS,
        MSIERR_NOMORE_DATA = ERROR_NO_MORE_ITEMS,

        ERROR_OPEN_FAILED = 110,
        ERROR_INSTALL_FAILURE = 1603,
        ERROR_UNKNOWN_PRODUCT = 1605,
        ERROR_UNKNOWN_COMPONENT = 1607,
        ERROR_UNKNOWN_PROPERTY = 1608,
        ERROR_INVALID_HANDLE_STATE = 1609,
        ERROR_BAD_CONFIGURATION = 1610,
        ERROR_BAD_QUERY_SYNTAX = 1615,
        ERROR_INVALID_FIELD = 1616,
        ERROR_CREATE_FAILED = 1631,
        ERROR_INSTALL_PACKAGE_OPEN_FAILED = 1619,
        ERROR_INSTALL_PACKAGE_INVALID = 1620,

        ERROR_FUNCTION_FAILED = 1627,
        FUNCTION_FAILED = ERROR_FUNCTION_FAILED,
        FunctionFailed = ERROR_FUNCTION_FAILED,
    }
}
