/*
 * Lists three kinds of deleted object; FileType is zero, the default.
 */
namespace LorveVo.LibV.Metadata.Structures
{
    public enum SprjDeletedObjectType { 
        FileType, FileExtension, Shortcut
    }

}
