using BusinessLayer.Configurations;
using MSIGeneratorWPF.Licensing;
using VALVINEX.Common.Configuration;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// View model of the licence window (CurrentVersionRestrictionsWindow): what the saved licence
    /// allows, and the links to buy or evaluate.
    /// </summary>
    public class LicenseFormWrapper : BasicWrapper
    {
        /// <summary>The user left the licence window with Cancel.</summary>
        public static bool IsCancel { get; set; }

        /// <summary>The licence window is shown at start (while the licence is not valid and active).</summary>
        public static bool IsShowingOnStart { get; set; } = true;

        public string BuyNowUrl
        {
            get { return GeneralConfiguration.BuyNowLink; }
        }

        public string FullEvaluationUrl
        {
            get { return new CommonConfigLoader().LoadCommonConfiguration().EvaluationUrl; }
        }

        public bool IsLicensed
        {
            get { return TordadexLicense.Details.IsLicensed; }
        }

        /// <summary>
        /// Checks the saved licence again: without a valid, active one the restrictions stay and
        /// the licence window is shown.
        /// </summary>
        public void UpdateRestrictions()
        {
            IsShowingOnStart = !TordadexLicense.LicenseCheckService.IsSavedKeyValidAndLicenseIsActive();
            OnPropertyChanged("IsLicensed");
        }
    }
}
