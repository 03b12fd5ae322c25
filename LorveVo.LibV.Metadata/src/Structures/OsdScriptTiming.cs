/*
 * Lists two script timings, Pre and Post; Pre is the default.
 */
namespace LorveVo.LibV.Metadata.Structures
{
    public enum OsdScriptTiming
    {
        Pre, Post  
    }
    
}
