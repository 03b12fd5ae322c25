using System;
using System.IO;
using Tordadex.MsiEditor.Licensing;
using VALVINEX.Common.Configuration;
using VALVINEX.Common.UI.LicenseCheck;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// The editor's about window: the licence state from the editor's licence service; a key the
    /// user enters is saved where the service reads it (valvinex.config licensePath) and checked there.
    /// </summary>
    public class AboutWindowViewModel : AboutWindowViewModelBase
    {
        public AboutWindowViewModel() : base(CreateParameters())
        {
        }

        private static AboutWindowViewModelParameters CreateParameters()
        {
            var config = new CommonConfigLoader().LoadCommonConfiguration();
            return new AboutWindowViewModelParameters
            {
                LicenseCheckService = TordadexLicense.LicenseCheckService,
                BuyNowLink = config.BuyNowUrl,
                ProductPage = config.ProductWebsiteUrl,
                DownloadProductUrl = config.ProductWebsiteUrl,
                SupportPortalUrl = config.SupportPortalUrl,
                ProductImageUri = new Uri("pack://application:,,,/MsiEditor;component/Icon.ico"),
                TitleValue = "MSI Editor",
                ShowEmptySerial = () => global::VALVINEX.Common.MessageBox.ValvinexMessageBox.Show("MSI Editor", "Enter a product key."),
                ShowInvalidSerial = () => global::VALVINEX.Common.MessageBox.ValvinexMessageBox.Show("MSI Editor", "The product key is not valid."),
                SaveSerial = key => File.WriteAllText(config.LicensePath, key)
            };
        }
    }
}
