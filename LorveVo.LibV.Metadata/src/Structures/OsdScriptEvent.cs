/*
 * Lists three script events; Stream is zero, so the default value.
 */
namespace LorveVo.LibV.Metadata.Structures
{
    public enum OsdScriptEvent 
    {
        Stream, Launch, Shutdown
    }
}
