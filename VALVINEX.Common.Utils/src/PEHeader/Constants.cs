/*
 * Holds constants from the PE file header; FileHeaderMachine lists the 16-bit machine-type codes
 * that identify the target processor of an executable image.
 */
using System;

namespace VALVINEX.Common.Utils.PEHeader
{
    public static class Constants
    {
        [Flags]
        public enum FileHeaderMachine : ushort
        {
            /// <summary>
            /// Zero, so an unset FileHeaderMachine field reads as UNKNOWN.
            /// </summary>
            IMAGE_FILE_MACHINE_UNKNOWN = 0x0000,
            IMAGE_FILE_MACHINE_I386 = 0x014c,
            IMAGE_FILE_MACHINE_I860 = 0x014d,
            IMAGE_FILE_MACHINE_R3000 = 0x0162,
            IMAGE_FILE_MACHINE_R4000 = 0x0166,
            IMAGE_FILE_MACHINE_R10000 = 0x0168,
            IMAGE_FILE_MACHINE_WCEMIPSV2 = 0x0169,
            IMAGE_FILE_MACHINE_OLDALPHA = 0x0183,
            IMAGE_FILE_MACHINE_ALPHA = 0x0184,
            IMAGE_FILE_MACHINE_SH3 = 0x01a2,
            IMAGE_FILE_MACHINE_SH3DSP = 0x01a3,
            IMAGE_FILE_MACHINE_SH3E = 0x01a4,
            IMAGE_FILE_MACHINE_SH4 = 0x01a6,
            IMAGE_FILE_MACHINE_SH5 = 0x01a8,
            IMAGE_FILE_MACHINE_ARM = 0x01c0,
            IMAGE_FILE_MACHINE_THUMB = 0x01c2,
            IMAGE_FILE_MACHINE_AM33 = 0x01d3,
            IMAGE_FILE_MACHINE_POWERPC = 0x01F0,
            IMAGE_FILE_MACHINE_POWERPCFP = 0x01f1,
            IMAGE_FILE_MACHINE_IA64 = 0x0200,
            IMAGE_FILE_MACHINE_MIPS16 = 0x0266,
            IMAGE_FILE_MACHINE_M68K = 0x0268,
            IMAGE_FILE_MACHINE_ALPHA64 = 0x0284,
            IMAGE_FILE_MACHINE_MIPSFPU = 0x0366,
            IMAGE_FILE_MACHINE_MIPSFPU16 = 0x0466,
            /// <summary>
            /// Shares 0x0284 with ALPHA64, so both names denote one value and Enum.ToString may
            /// return either name; compare numbers rather than names.
            /// </summary>
            IMAGE_FILE_MACHINE_AXP64 = 0x0284,
            IMAGE_FILE_MACHINE_TRICORE = 0x0520,
            IMAGE_FILE_MACHINE_CEF = 0x0CEF,
            IMAGE_FILE_MACHINE_EBC = 0x0EBC,
            /// <summary>
            /// Values above 0x7FFF, such as this one, still fit because the enum's underlying type
            /// is ushort.
            /// </summary>
            IMAGE_FILE_MACHINE_AMD64 = 0x8664,
            IMAGE_FILE_MACHINE_M32R = 0x9041,
            IMAGE_FILE_MACHINE_CEE = 0xC0EE,
        }
    }
}
