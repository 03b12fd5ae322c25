/*
 * Declares the COM interface that reads a package manifest's identity: name, architecture,
 * publisher, version, resource id, and full and family names. COM calls these by vtable slot, so
 * the methods must keep this order.
 */
using System;
using System.Runtime.InteropServices;

namespace AppXBuilder.UwpClient
{
    [ComImport, Guid("283ce2d7-7153-4a91-9649-7a0f7240945f"),
   InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAppxManifestPackageId
    {

        /* IAppxManifestPackageId methods */
        UInt32 GetName(
            [MarshalAs(UnmanagedType.LPWStr)]
        out String name);


        UInt32 GetArchitecture();


        UInt32 GetPublisher(
            [MarshalAs(UnmanagedType.LPWStr)]
        out String publisher);


        /// <summary>
        /// The version arrives as a single 64-bit number through the U8 out parameter.
        /// </summary>
        UInt32 GetVersion(
            [MarshalAs(UnmanagedType.U8)]
        out UInt64 packageVersion);


        UInt32 GetResourceId(
            [MarshalAs(UnmanagedType.LPWStr)]
        out String resourceId);


        /// <summary>
        /// other is passed in as a wide string, and isSame uses 4-byte Win32 BOOL marshaling.
        /// </summary>
        UInt32 ComparePublisher(
            [In, MarshalAs(UnmanagedType.LPWStr)]
        String other,
            [MarshalAs(UnmanagedType.Bool)]
        out Boolean isSame);


        UInt32 GetPackageFullName(
            [MarshalAs(UnmanagedType.LPWStr)]
        out String packageFullName);


        UInt32 GetPackageFamilyName(
            [MarshalAs(UnmanagedType.LPWStr)]
        out String packageFamilyName);
    }
}
