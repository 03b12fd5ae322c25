/*
 * Declares one launch target, RegistryTab, with the value zero.
 */
namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    public enum DocuGeneratorLaunchTargets
    {
        RegistryTab = 0
    }
}
