/*
 * Lists three VM types, Win16, Win32 and Win64; Win16 is zero.
 */
namespace LorveVo.LibV.Metadata.Structures
{
    public enum OsdVmType { Win16, Win32, Win64 }
}
