/*
 * Defines bit flags for target platforms that combine with bitwise OR; each member other than None
 * owns one distinct bit.
 */
using System;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    [Flags]  // 1, 2, 4, 8, 16, 32, etc.                           // Value
    public enum PlatformTypes
    {
        /// <summary>
        /// None holds no bit; for example, Win10 | Win7 gives 1 + 4 = 5, and (value &amp; Win7) !=
        /// 0 detects Win7.
        /// </summary>
        None = 0,
        Win10 = 1 << 0,       // 0000 0000 0000 0000 0000 0000 0000 0001    1
        Win8 = 1 << 1,       // 0000 0000 0000 0000 0000 0000 0000 0010    2
        Win7 = 1 << 2,       // 0000 0000 0000 0000 0000 0000 0000 0100    4
        Linux = 1 << 3,       // 0000 0000 0000 0000 0000 0000 0000 1000    8
        MacOs = 1 << 4,      // 0000 0000 0000 0000 0000 0000 0001 0000    16
        IOs = 1 << 5,     // 0000 0000 0000 0000 0000 0000 0010 0000    32
        Android = 1 << 6,      // 0000 0000 0000 0000 0000 0000 0100 0000    64
        Web = 1 << 7       // 0000 0000 0000 0000 0000 0000 1000 0000    128
    }
}
