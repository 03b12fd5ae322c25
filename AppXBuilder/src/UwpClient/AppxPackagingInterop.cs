/*
 * Declares the parts of the Windows AppX packaging engine that this code calls: COM interfaces,
 * structs, enums and native entry points. A factory (IAppxFactory, or IAppxBundleFactory for
 * bundles) takes an output IStream and returns a writer. Payload files or packages are added to
 * that writer as further IStreams, and Close finishes the output, taking the manifest stream for a
 * package. NativeMethods supplies the pieces around them: CoCreateInstance, SHCreateStreamOnFileEx
 * for file streams, and CreateUri for the IUri that APPX_PACKAGE_SETTINGS carries.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace AppXBuilder.UwpClient
{
    // The Windows AppX packaging API (appxpackaging.h, urlmon, shlwapi, ole32): declared as far as
    // this code calls it. The engine exists only on Windows 8 and later.

    [ComImport, Guid("beb94909-e451-438b-b5a7-d79e767b75d8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAppxFactory
    {
        /// <summary>
        /// With PreserveSig the native HRESULT comes back as this uint instead of being thrown, so
        /// callers must test it; 0 is S_OK.
        /// </summary>
        [PreserveSig]
        uint CreatePackageWriter(IStream outputStream, [In] ref APPX_PACKAGE_SETTINGS settings, out IAppxPackageWriter packageWriter);
    }

    /// <summary>
    /// Methods of an IUnknown-based COM import map to vtable slots by declaration order, so adding
    /// or reordering members calls the wrong native method.
    /// </summary>
    [ComImport, Guid("9099e33b-246f-41e4-881a-008eb613f858"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAppxPackageWriter
    {
        [PreserveSig]
        uint AddPayloadFile([MarshalAs(UnmanagedType.LPWStr)] string fileName, [MarshalAs(UnmanagedType.LPWStr)] string contentType,
            APPX_COMPRESSION_OPTION compressionOption, IStream inputStream);

        [PreserveSig]
        uint Close(IStream manifest);
    }

    [ComImport, Guid(BundleGuids.IAppxBundleFactoryGuidString), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAppxBundleFactory
    {
        /// <summary>IAppxBundleFactory::CreateBundleWriter.</summary>
        [PreserveSig]
        uint CreatePackageWriter(IStream outputStream, ulong bundleVersion, out IAppxBundleWriter bundleWriter);
    }

    [ComImport, Guid("ec446fe8-bfec-4c64-ab4f-49f038f0c6d2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAppxBundleWriter
    {
        [PreserveSig]
        uint AddPayloadPackage([MarshalAs(UnmanagedType.LPWStr)] string fileName, IStream packageStream);

        [PreserveSig]
        uint Close();
    }

    // Read side, named by IAppxPackageReader only.
    [ComImport, Guid("91df827b-94fd-468f-827b-57f41b2f6f2e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAppxFile { }

    [ComImport, Guid("f007eeaf-9831-411c-9847-917cdc62d1fe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAppxFilesEnumerator { }

    [ComImport, Guid("5efec991-bca3-42d1-9ec2-e92d609ec22a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAppxBlockMapReader { }

    [ComImport, Guid("4e1bd148-55a0-4480-a3d1-15544710637c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAppxManifestReader { }

    [StructLayout(LayoutKind.Sequential)]
    struct APPX_PACKAGE_SETTINGS
    {
        /// <summary>
        /// UnmanagedType.Bool marshals as the 4-byte Win32 BOOL, which keeps the sequential layout
        /// in step with the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool forceZip32;

        [MarshalAs(UnmanagedType.Interface)]
        public IUri hashMethod;
    }

    enum APPX_COMPRESSION_OPTION
    {
        /// <summary>
        /// Enum values reach native code as bare numbers, so each must equal the value in the
        /// native header.
        /// </summary>
        APPX_COMPRESSION_OPTION_NORMAL = 1
    }

    enum APPX_FOOTPRINT_FILE_TYPE
    {
        APPX_FOOTPRINT_FILE_TYPE_MANIFEST = 0,
        APPX_FOOTPRINT_FILE_TYPE_BLOCKMAP = 1,
        APPX_FOOTPRINT_FILE_TYPE_SIGNATURE = 2
    }

    /// <summary>The IUri property ids (Uri_PROPERTY_*); IUri's getters take one.</summary>
    enum Uri_PROPERTY
    {
    }

    [Flags]
    enum CreateUriFlags : uint
    {
        CREATE_CANONICALIZE = 0x00000100
    }

    [Flags]
    enum ClsCtx : uint
    {
        CLSCTX_INPROC_SERVER = 0x1
    }

    [Flags]
    enum STGM_CONSTANTS : uint
    {
        /// <summary>
        /// The flags are ORed together. Write, exclusive share and create give 0x1011, which opens
        /// a new or truncated file for writing only.
        /// </summary>
        STGM_WRITE = 0x00000001,
        STGM_SHARE_EXCLUSIVE = 0x00000010,
        STGM_CREATE = 0x00001000
    }

    static class NativeMethods
    {
        /// <summary>
        /// LPStruct passes each Guid by pointer, as REFCLSID and REFIID require. The object comes
        /// back as a plain IUnknown for the caller to cast.
        /// </summary>
        [DllImport("ole32.dll")]
        internal static extern uint CoCreateInstance([In, MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
            [MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter, uint dwClsContext,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint SHCreateStreamOnFileEx(string pszFile, STGM_CONSTANTS grfMode, uint dwAttributes,
            [MarshalAs(UnmanagedType.Bool)] bool fCreate, IStream pstmTemplate, ref IStream ppstm);

        /// <summary>
        /// dwReserved must be IntPtr.Zero. The new IUri comes back as an untyped IUnknown object.
        /// </summary>
        [DllImport("urlmon.dll", CharSet = CharSet.Unicode)]
        internal static extern uint CreateUri(string pwzURI, CreateUriFlags dwFlags, IntPtr dwReserved,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppURI);
    }
}
