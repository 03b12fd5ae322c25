/*
 * Lists subsystem kinds with explicit values; NotSpecified, zero, is the default.
 */
using System;

namespace LorveVo.LibV.Metadata.Structures
{
    public enum OsdSubsystemType
    {
        NotSpecified = 0,
        Windows = 1,
        Console = 2
    }
}
