/*
 * Builds the parameters of the shared about and licence window. It combines the generator's own
 * configuration values with URLs and a licence file path taken from the common configuration.
 */
using System.IO;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.Licensing;
using VALVINEX.Common.Configuration;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.UI.LicenseCheck;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The generator's settings of the common about/licence window.
    /// </summary>
    public static class AboutWindowViewModelImplementation
    {
        public static AboutWindowViewModelParameters CreateAboutFormParameters()
        {
            var config = new CommonConfigLoader().LoadCommonConfiguration();
            // The product page and the download link both use the same website URL. The serial
            // callbacks show fixed messages, and a saved key replaces the licence file's whole
            // content.
            return new AboutWindowViewModelParameters
            {
                LicenseCheckService = TordadexLicense.LicenseCheckService,
                IsNewVersionAvailable = GeneralConfiguration.IsNewVersionAvailable,
                BuyNowLink = GeneralConfiguration.BuyNowLink,
                ProductPage = config.ProductWebsiteUrl,
                DownloadProductUrl = config.ProductWebsiteUrl,
                SupportPortalUrl = config.SupportPortalUrl,
                TitleValue = "MSI Generator",
                ShowEmptySerial = () => ValvinexMessageBox.Show("MSI Generator", "Enter a product key."),
                ShowInvalidSerial = () => ValvinexMessageBox.Show("MSI Generator", "The product key is not valid."),
                SaveSerial = key => File.WriteAllText(config.LicensePath, key)
            };
        }
    }
}
