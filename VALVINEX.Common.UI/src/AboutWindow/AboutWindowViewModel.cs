/*
 * Fixes the set of bindable properties and commands for the about window and leaves every value
 * and command to a subclass. Gives those subclasses three helpers their commands can run: opening
 * a link, showing a file in Explorer and closing the window. The protected setters keep most state
 * under the subclass's control.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VALVINEX.Common.UI.Core;
using VALVINEX.Common.UI.Helpers;

namespace VALVINEX.Common.UI.AboutWindow
{
    /// <summary>
    /// What the about window shows and does; the licence flow's AboutWindowViewModelBase fills it in.
    /// </summary>
    public abstract class AboutWindowViewModel : ViewModelBase
    {
        public abstract string TitleValue { get; }
        /// <summary>
        /// ButtonName, ProductImage and SerialKey have public setters, so a two-way binding in the
        /// view can write them.
        /// </summary>
        public abstract string ButtonName { get; set; }
        public abstract string OrderId { get; protected set; }
        public abstract string IssuedOn { get; protected set; }
        public abstract string LicenseType { get; protected set; }
        public abstract string MaintenanceLeft { get; protected set; }
        public abstract string LicenseHolder { get; protected set; }
        public abstract string CopyrightText { get; protected set; }
        public abstract bool IsUnlimited { get; protected set; }
        public abstract bool IsNewVersionAvailable { get; protected set; }
        public abstract bool IsRegistered { get; protected set; }
        public abstract string NewVersion { get; protected set; }
        public abstract ImageSource ProductImage { get; set; }
        public abstract string ProductName { get; protected set; }
        public abstract string ProductVersion { get; protected set; }
        public abstract string SerialKey { get; set; }
        public abstract string ValidTo { get; protected set; }

        /// <summary>
        /// Each command is get-only, so its instance comes from the subclass.
        /// </summary>
        public abstract ICommand BuyNowCommand { get; }
        public abstract ICommand DownloadNewVersionCommand { get; }
        public abstract ICommand EnterRegInfoCommand { get; }
        public abstract ICommand ExitCommand { get; }
        public abstract ICommand OpenHomepageCommand { get; }
        public abstract ICommand OpenLicenseAgreementCommand { get; }
        public abstract ICommand OpenSupportPortalCommand { get; }

        protected void OpenLinkInBrowser(string url)
        {
            // Hands the link to UrlHelper unchanged.
            UrlHelper.OpenLink(url);
        }

        /// <summary>Shows the file selected in Explorer; a missing file opens nothing.</summary>
        protected void OpenInExplorer(string path)
        {
            // File.Exists is false for a folder path or null as well, so neither opens anything.
            if (File.Exists(path))
            {
                // The quotes keep a path with spaces whole; /select opens the containing folder
                // with the file highlighted.
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            }
        }

        /// <summary>The view passes its window as the command parameter.</summary>
        protected void CloseWindow(object window)
        {
            (window as Window)?.Close();
        }
    }
}
