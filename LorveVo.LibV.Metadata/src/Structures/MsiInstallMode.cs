/*
 * Lists two install modes; StandAlone is zero, so it is the default.
 */
using LorveVo.LibV.Metadata.Structures;

namespace LorveVo.LibV.Metadata.Structures
{
    public enum MsiInstallMode { StandAlone, Streaming }
}
