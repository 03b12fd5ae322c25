using BusinessLayer.DiffModel.AppV;
using Lorvevo.LibV;
using System.ComponentModel;

namespace AppV5Builder
{
	/// <summary>
	/// Maps package format versions one-to-one between the program's model and Lib-V; the two
	/// methods are exact inverses and must stay so.
	/// </summary>
	public static class AppVFormatVersionHelper
    {

        public static AppVFormatVersion MgpToLibV(AppVPackageVersion mgpAppvVer)
        {

            switch (mgpAppvVer)
            {
                // Unknown is mapped like any other value rather than rejected, so an unset version
                // passes through unchanged.
                case AppVPackageVersion.Unknown:
                    return AppVFormatVersion.Unknown;
                case AppVPackageVersion.Version2:
                    return AppVFormatVersion.Version2;
                case AppVPackageVersion.Version4:
                    return AppVFormatVersion.Version4;
                case AppVPackageVersion.Version5:
                    return AppVFormatVersion.Version5;
                case AppVPackageVersion.Version4_6:
                    return AppVFormatVersion.Version4_6;
                case AppVPackageVersion.Version6:
                    return AppVFormatVersion.Version6;
                default:
                    // Any value without a case, such as a number cast to the enum or a member
                    // added to AppVPackageVersion later, lands here, so a new version must get a
                    // case in both methods or conversion fails at run time.
                    throw new InvalidEnumArgumentException();
            }

        }

        public static AppVPackageVersion LibVToMgp(AppVFormatVersion libvAppvVer)
        {
            switch (libvAppvVer)
            {
                case AppVFormatVersion.Unknown:
                    return AppVPackageVersion.Unknown;
                case AppVFormatVersion.Version2:
                    return AppVPackageVersion.Version2;
                case AppVFormatVersion.Version4:
                    return AppVPackageVersion.Version4;
                case AppVFormatVersion.Version5:
                    return AppVPackageVersion.Version5;
                case AppVFormatVersion.Version4_6:
                    return AppVPackageVersion.Version4_6;
                case AppVFormatVersion.Version6:
                    return AppVPackageVersion.Version6;
                // Same rule as the other direction: Lib-V values with no case throw instead of
                // guessing a version.
                default:
                    throw new InvalidEnumArgumentException();
            }
        }
    }
}
