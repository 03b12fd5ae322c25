using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SystemMonitoring.Utils.Native;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// An open handle to a driver's device (e.g. \\.\msigrm) and its I/O control requests.
    /// </summary>
    class Device : IDisposable
    {
        private SafeFileHandle _handle;

        public Device(string deviceName)
        {
            _handle = NativeMethods.CreateFile(deviceName, NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE, 0, IntPtr.Zero,
                NativeMethods.OPEN_EXISTING, 0, IntPtr.Zero);
            if (_handle.IsInvalid)
            {
                throw new Win32Exception();
            }
        }

        /// <summary>The CTL_CODE macro: device type, access, function and method packed in 32 bits</summary>
        public static uint CtlCode(DEVICE_TYPE deviceType, uint function, DEVICE_METHOD method, DEVICE_ACCESS access)
        {
            return ((uint)deviceType << 16) | ((uint)access << 14) | (function << 2) | (uint)method;
        }

        /// <summary>
        /// Sends the request. MORE_DATA (the output buffer holds only part of the data) is
        /// returned; any other failure throws.
        /// </summary>
        public Win32Error IoControl(uint code, IntPtr inBuffer, uint inSize, IntPtr outBuffer, uint outSize, ref uint bytesReturned)
        {
            if (NativeMethods.DeviceIoControl(_handle, code, inBuffer, inSize, outBuffer, outSize, out bytesReturned, IntPtr.Zero))
            {
                return Win32Error.SUCCESS;
            }
            int error = Marshal.GetLastWin32Error();
            if ((Win32Error)error == Win32Error.MORE_DATA)
            {
                return Win32Error.MORE_DATA;
            }
            throw new Win32Exception(error);
        }

        public void Dispose()
        {
            _handle.Dispose();
        }
    }
}
