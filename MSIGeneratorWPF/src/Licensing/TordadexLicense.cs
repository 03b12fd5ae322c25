using VALVINEX.Common.Configuration;
using VALVINEX.Common.Utils.LicenseChecking;

namespace MSIGeneratorWPF.Licensing
{
    /// <summary>
    /// The generator's licence service, over the licence file that valvinex.config names.
    /// </summary>
    public static class TordadexLicense
    {
        public static ILicenseCheckService LicenseCheckService { get; } =
            new LicenseCheckService(new CommonConfigLoader().LoadCommonConfiguration().LicensePath);

        public static LicenseDetails Details
        {
            get { return LicenseCheckService.Details; }
        }
    }
}
