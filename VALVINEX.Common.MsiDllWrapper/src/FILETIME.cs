using System;
using System.Runtime.InteropServices;

namespace VALVINEX.Common.MsiDllWrapper
{
    /// <summary>
    /// Two 32-bit halves, low first, match the native FILETIME layout that the msi.dll and kernel32
    /// imports pass by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
    public struct FILETIME
    {
        private readonly UInt32 dwLowDateTime; // low 32 bits
        private readonly UInt32 dwHighDateTime; // high 32 bits

        /// <summary>Initializes a new instance of the <see cref="FILETIME" /> structure.</summary>
        /// <param name="dateTime">The date and time.</param>
        public FILETIME(DateTime dateTime)
        {
            // ToFileTimeUtc gives 100-nanosecond ticks since 1601 UTC; the cast to UInt64 lets the
            // shift below split it without sign extension.
            var temp = (UInt64)dateTime.ToFileTimeUtc();
            dwLowDateTime = (UInt32)temp; // low 32 bits
            dwHighDateTime = (UInt32)(temp >> 32); // high 32 bits
        }

        /// <summary>Gets the DateTime represented by the <see cref="FILETIME" />.</summary>
        public DateTime DateTimeUtc
        {
            // The high half is widened before shifting so it is not lost; for example high 1 and
            // low 0 give 4294967296 ticks.
            get { return DateTime.FromFileTimeUtc(((Int64)dwHighDateTime << 32) + dwLowDateTime); }
        }
    }
}
