/*
 * Holds string constants for registry branch names, two of them built on a current-user SID token,
 * and the value name "@".
 */
using Lorvevo.LibV.IntegrationSubsystems;

namespace AppV5Builder
{
    static class VirtualRegistryKeys
    {
        public const string CurrentUserBranch = @"[{AppVCurrentUserSID}]";
        public const string CurrentUserClassesBranch = @"[{AppVCurrentUserSID}]_CLASSES";
        public const string Machine = @"MACHINE";
        public const string User = @"USER";
        public const string MgpDefaultValueName = @"@";
    }
}
