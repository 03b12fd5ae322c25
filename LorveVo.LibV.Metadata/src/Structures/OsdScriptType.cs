/*
 * Lists two script forms, Href and Scriptbody; Href is the default.
 */
namespace LorveVo.LibV.Metadata.Structures
{
    public enum OsdScriptType
    { Href, Scriptbody }


}
