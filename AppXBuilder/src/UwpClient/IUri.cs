/*
 * Exposes a parsed URI through COM so its parts can be read one at a time: string getters for each
 * component, numeric getters for host type, port, scheme and zone, generic getters keyed by
 * Uri_PROPERTY, and a comparison with another IUri. No method uses PreserveSig, so a failing
 * HRESULT surfaces as a thrown exception rather than a return value. The methods must stay in
 * native vtable order.
 */
using System;
using System.Runtime.InteropServices;

namespace AppXBuilder.UwpClient
{
    [ComImport, Guid("A39EE748-6A27-4817-A6F2-13914BEF5890"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]

    interface IUri
    {
        /// <summary>
        /// BStr marshaling copies the returned BSTR into a managed string and frees the native one;
        /// dwFlags is passed through unchanged.
        /// </summary>
        void GetPropertyBSTR(
            [In]
            Uri_PROPERTY uriProp,
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrProperty,
            [In]
            uint dwFlags);
        void GetPropertyLength(
            [In]
            Uri_PROPERTY uriProp,
            out uint pcchProperty,
            [In]
            uint dwFlags);
        void GetPropertyDWORD(
            [In]
            Uri_PROPERTY uriProp,
            out uint pdwProperty,
            [In]
            uint dwFlags);
        /// <summary>
        /// pfHasProperty is a raw int, so callers test for nonzero rather than receiving a bool.
        /// </summary>
        void HasProperty(
            [In]
            Uri_PROPERTY uriProp,
            out int pfHasProperty);
        void GetAbsoluteUri(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrAbsoluteUri);
        void GetAuthority(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrAuthority);
        void GetDisplayUri(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrDisplayString);
        void GetDomain(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrDomain);
        void GetExtension(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrExtension);
        void GetFragment(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrFragment);
        void GetHost(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrHost);
        void GetPassword(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrPassword);
        void GetPath(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrPath);
        void GetPathAndQuery(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrPathAndQuery);
        void GetQuery(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrQuery);
        void GetRawUri(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrRawUri);
        void GetSchemeName(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrSchemeName);
        void GetUserInfo(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrUserInfo);
        void GetUserName(
            [MarshalAs(UnmanagedType.BStr)]
            out String pbstrUserName);
        /// <summary>
        /// These four hand back their values as unsigned 32-bit numbers through out parameters.
        /// </summary>
        void GetHostType(out uint pdwHostType);
        void GetPort(out uint pdwPort);
        void GetScheme(out uint pdwScheme);
        void GetZone(out uint pdwZone);
        void GetProperties(out uint pdwFlags);
        /// <summary>
        /// pUri is passed as a COM interface pointer, and pfEqual is a raw int where nonzero means
        /// equal.
        /// </summary>
        void IsEqual(
            [In,
            MarshalAs(UnmanagedType.Interface)]
            IUri pUri,
            out int pfEqual);

    }
}
