/*
 * Names the type and method the launcher looks up in each compiled section's assembly.
 */
namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    public static class LauncherConstants
    {
        public const string InstanceFullName = "IntegrityCheckSupport.IntegrityChecker";
        public const string MethodName = "ProceedCheck";
    }
}
