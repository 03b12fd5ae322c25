/*
 * Defines combinable Windows target flags stored in a long, one bit per target, so several targets
 * can be joined with bitwise OR.
 */
using System;

namespace LorveVo.LibV.Metadata.Structures
{
    [Flags]
    public enum OsdOperatingSystemTypes : long
    {
        /// <summary>
        /// All has no bit set, so HasFlag(All) is true for any value; test it with equality.
        /// </summary>
        All = 0,
        
        WinNT  = 1,
        Win2K = 2,
        Win2KTS = 4,
        Win2KSvr = 8,
        WinXP   = 0x10,
        WinVista  = 0x20,
        
        Win2003Svr  = 0x40,
        Win2003TS = 0x80,
        
        Win2008Svr = 0x100,
        Win2008TS = 0x200,
        
        Win7 = 0x400,
        Win764 = 0x800,

        WinVista64 = 0x1000,
        WinXP64 = 0x2000,
        Win2003TS64 = 0x4000,
        Win2008R2TS64 = 0x8000,
        Win2008TS64 = 0x10000,

        Win8 = 0x20000, 
        Win864 = 0x40000,

        Win2012TS64 = 0x80000,
    }
}
