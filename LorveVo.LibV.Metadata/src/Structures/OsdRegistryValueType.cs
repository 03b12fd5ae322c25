/*
 * Lists three registry value kinds; REG_SZ is zero, so the default.
 */
namespace LorveVo.LibV.Metadata.Structures
{
    public enum OsdRegistryValueType {
        REG_SZ, REG_BINARY, REG_DWORD
    }
}
