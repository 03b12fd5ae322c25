/*
 * Bundles what the about window and the license gate need from the host application: the license
 * service, links and paths, display texts, the product image and callbacks for empty, invalid and
 * accepted keys. One instance is shared and can be changed by LicenseCheckModel between uses.
 */
using VALVINEX.Common.Utils.LicenseChecking;
using System;

namespace VALVINEX.Common.UI.LicenseCheck
{
    public class AboutWindowViewModelParameters
    {

        public ILicenseCheckService LicenseCheckService { get; set; }

        public Boolean IsNewVersionAvailable { get; set; }
        public String NewVersionAboutWindowCaption { get; set; }
        public Uri ProductImageUri { get; set; }
        public String DownloadProductUrl { get; set; }
        public String BuyNowLink { get; set; }
        public String EditorLicenseFilePath { get; set; }
        public String ProductPage { get; set; }
        public Action ShowEmptySerial { get; set; }
        public Action ShowInvalidSerial { get; set; }
        public Action<String> SaveSerial { get; set; }
        public String SupportPortalUrl { get; set; }
        /// <summary>
        /// Nullable on purpose: a value sets the about view's starting registered state to its
        /// negation, and null leaves it to the service.
        /// </summary>
        public Boolean? OpenRegisterTab { get; set; }
        public Boolean LaunchRegisterFunction { get; set; } = false;
        public string TitleValue { get; set; }
    }
}
