/*
 * Lists two parser item types, System and User; System is the default.
 */
namespace LorveVo.LibV.Metadata.Structures
{
    public enum SprjParserItemType { System, User }
}
