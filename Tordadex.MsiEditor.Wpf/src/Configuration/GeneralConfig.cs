using System;
using System.IO;
using System.Windows;
using Tordadex.MsiEditor.ConfigurationXmlStructure;
using Tordadex.MsiEditor.Wpf.ViewModels;
using VALVINEX.Common.Configuration;

namespace Tordadex.MsiEditor.Wpf.Configuration
{
    /// <summary>
    /// The editor's settings and its main window and view model.
    /// </summary>
    public static class GeneralConfig
    {
        /// <summary>Gets or sets the main window (held apart, so GeneralConfig loads where WPF does not, as under Mono's tests).</summary>
        public static Window MainWindow
        {
            get { return WindowHolder.Window; }
            set { WindowHolder.Window = value; }
        }

        public static MainWindowViewModel MainWindowViewModel { get; set; }

        /// <summary>Gets the soft-validation rules (Templates\SoftValidationConfig.xml).</summary>
        public static string SoftValidationConfigXmlPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "SoftValidationConfig.xml");

        /// <summary>Gets the highlighting of formatted text (Templates\FormattedText.xshd).</summary>
        public static string FormatttedHighlightningPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "FormattedText.xshd");

        /// <summary>Gets the column-type and lookup descriptions (Templates\LookupConfiguration.xml).</summary>
        public static LookupConfiguration LookupConfiguration => LookupConfiguration.Default;

        /// <summary>Gets the purchase page (valvinex.config buyNowUrl).</summary>
        public static string BuyNowLink => new CommonConfigLoader().LoadCommonConfiguration().BuyNowUrl;

        private static class WindowHolder
        {
            public static Window Window;
        }
    }
}
