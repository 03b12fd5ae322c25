/*
 * Converts App-V package format versions between the enum from BusinessLayer.DiffModel.AppV and
 * the enum from Lorvevo.LibV by matching members of the same name. The two methods are stateless,
 * need no call order and mirror each other. Unknown maps to Unknown rather than failing, while any
 * value outside the seven listed members throws InvalidEnumArgumentException.
 */
using BusinessLayer.DiffModel.AppV;
using Lorvevo.LibV;
using System.ComponentModel;

namespace AppV5Builder
{
	public static class AppVFormatVersionHelper
    {

        /// <summary>
        /// Maps each package-version member to the format-version member of the same name, for
        /// example Version50Sp2Hf4 to Version50Sp2Hf4.
        /// </summary>
        public static AppVFormatVersion MgpToLibV(AppVPackageVersion mgpAppvVer)
        {

            switch (mgpAppvVer)
            {
                case AppVPackageVersion.Unknown:
                    return AppVFormatVersion.Unknown;
                case AppVPackageVersion.Version50:
                    return AppVFormatVersion.Version50;
                case AppVPackageVersion.Version50Sp2:
                    return AppVFormatVersion.Version50Sp2;
                case AppVPackageVersion.Version50Sp2Hf4:
                    return AppVFormatVersion.Version50Sp2Hf4;
                case AppVPackageVersion.Version50Sp3:
                    return AppVFormatVersion.Version50Sp3;
                case AppVPackageVersion.Version51:
                    return AppVFormatVersion.Version51;
                case AppVPackageVersion.Version1607:
                    return AppVFormatVersion.Version1607;
                // Reached by any value not listed above, such as an integer cast to the enum, so
                // unmapped versions fail loudly instead of becoming Unknown.
                default:
                    throw new InvalidEnumArgumentException();
            }

        }

        /// <summary>
        /// Inverse of MgpToLibV: for each of the seven listed members, LibVToMgp(MgpToLibV(x))
        /// returns x.
        /// </summary>
        public static AppVPackageVersion LibVToMgp(AppVFormatVersion libvAppvVer)
        {
            switch (libvAppvVer)
            {
                case AppVFormatVersion.Unknown:
                    return AppVPackageVersion.Unknown;
                case AppVFormatVersion.Version50:
                    return AppVPackageVersion.Version50;
                case AppVFormatVersion.Version50Sp2:
                    return AppVPackageVersion.Version50Sp2;
                case AppVFormatVersion.Version50Sp2Hf4:
                    return AppVPackageVersion.Version50Sp2Hf4;
                case AppVFormatVersion.Version50Sp3:
                    return AppVPackageVersion.Version50Sp3;
                case AppVFormatVersion.Version51:
                    return AppVPackageVersion.Version51;
                case AppVFormatVersion.Version1607:
                    return AppVPackageVersion.Version1607;
                // Any value not listed above, including an integer cast to the enum, throws in the
                // same way as MgpToLibV.
                default:
                    throw new InvalidEnumArgumentException();
            }
        }
    }
}
