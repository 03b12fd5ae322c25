/*
 * Holds optional AppUserModel settings for an application: an Id string plus nullable start-pin
 * and new-install flags, where null means the value is not given.
 */
namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class AppUserModelProperties : AppVPackageObjectBase
    {
        string _Id;
        public string Id { get { return _Id; } set { _Id = value; } }

        StartPinOptions? _StartPinOption;
        public StartPinOptions? StartPinOption { get { return _StartPinOption; } set { _StartPinOption = value; } }

        bool? _ExcludeFromShowInNewInstall;
        public bool? ExcludeFromShowInNewInstall { get { return _ExcludeFromShowInNewInstall; } set { _ExcludeFromShowInNewInstall = value; } }

        public AppUserModelProperties(AppVPackage container)
        {
        }

        /// <summary>
        /// Each option has an explicitly assigned integer value from 0 to 2.
        /// </summary>
        public enum StartPinOptions
        {
            Default = 0,
            NoPinOnInstall = 1,
            UserPinned = 2
        }
    }
}
