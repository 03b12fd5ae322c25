/*
 * Lists three parser item contexts; VirtualFilesystem is zero, the default.
 */
namespace LorveVo.LibV.Metadata.Structures
{
    public enum SprjParserItemContext { VirtualFilesystem, VirtualRegistry, Both }

}
