/*
 * Declares a COM callback that a managed class implements to learn of package execution state
 * changes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace AppXBuilder.UwpClient
{
    [ComImport]
    [Guid("1BB12A62-2AD8-432B-8CCF-0C2C52AFCD5B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPackageExecutionStateChangeNotification
    {
        /// <summary>
        /// PreserveSig hands the int back to the native caller as the HRESULT, unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int OnStateChanged(
            [In, MarshalAs(UnmanagedType.LPWStr)]
            String pszPackageFullName,
            [In]PACKAGE_EXECUTION_STATE pesNewState);
    }
}
