/*
 * Holds a file hash as a size field and four 32-bit data words.
 */
namespace VALVINEX.Common.MsiDllWrapper
{
    public struct MSIFILEHASHINFO
    {
        public uint dwFileHashInfoSize;
        public uint dwData1;
        public uint dwData2;
        public uint dwData3;
        public uint dwData4;
    }
}
