/*
 * Declares the COM interface for reading an opened package: its block map, footprint files chosen
 * by type, payload files by name or as a whole, and its manifest reader. Each result comes back as
 * a COM interface pointer wrapped for managed use.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace AppXBuilder.UwpClient
{
    [ComImport, Guid("b5c49650-99bc-481c-9a34-3d53a4106708"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAppxPackageReader
    {

        /* IAppxPackageReader methods */
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return:
            MarshalAs(UnmanagedType.Interface)]
        IAppxBlockMapReader GetBlockMap();


        /// <summary>
        /// The footprint type selects one of the package's metadata files rather than a payload
        /// entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return:
        MarshalAs(UnmanagedType.Interface)]
        
        IAppxFile GetFootprintFile(
        [In]
        APPX_FOOTPRINT_FILE_TYPE type);

        /// <summary>
        /// fileName goes in as a wide-character string naming a single payload entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return:
        MarshalAs(UnmanagedType.Interface)]

        IAppxFile GetPayloadFile(
        [In, MarshalAs(UnmanagedType.LPWStr)]
        String fileName);

        /// <summary>
        /// The enumerator walks the payload files, unlike GetPayloadFile, which fetches one by
        /// name.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return:
        MarshalAs(UnmanagedType.Interface)]
        IAppxFilesEnumerator GetPayloadFiles();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [return:
        MarshalAs(UnmanagedType.Interface)]
        IAppxManifestReader GetManifest();
    }
}
