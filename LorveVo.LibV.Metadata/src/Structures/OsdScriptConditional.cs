/*
 * Lists script result conditions; None is zero and is the default.
 */
namespace LorveVo.LibV.Metadata.Structures
{
    public enum OsdScriptConditional {
        None,
        SuccessResult, AbortResult
    }
}
