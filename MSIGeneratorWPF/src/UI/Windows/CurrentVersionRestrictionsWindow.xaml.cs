/*
 * A dialog that lists the current version's restrictions, using the licence form wrapper as its
 * data source, and records the user's choice in LicenseFormWrapper.IsCancel. The licence button
 * opens the About box modally and closes this window only if a licence exists afterwards. Continue
 * and Cancel close the window with IsCancel cleared or set. Any close resets IsShowingOnStart and
 * closes the licence form entry in Pools. The buy and evaluation buttons open URLs from the
 * wrapper through the shell after CheckUri accepts them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using BusinessLayer.Common.Utils;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;

namespace MSIGeneratorWPF.UI.Windows
{
    public partial class CurrentVersionRestrictionsWindow
    {
        public CurrentVersionRestrictionsWindow()
        {
            InitializeComponent();
            DataContext = Pools.GetWrapper(FormName.LicenseForm);
            // Owner is set only when a CreateMSI window is registered, so this dialog can also
            // open before that window exists.
            if (Pools.Forms.ContainsKey(FormName.CreateMSI))
            {
                Owner = Pools.Forms[FormName.CreateMSI];
            }
        }

        private void btnLicense_Click(object sender, RoutedEventArgs e)
        {
            Pools.ShowDialog(FormName.AboutBox);
            // ShowDialog blocks until the About box closes, so this reads the licence state after
            // the user's actions there; without a licence, this window stays open.
            if (Licensing.TordadexLicense.Details.IsLicensed)
            {
                LicenseFormWrapper.IsCancel = false;
                Close();
            }
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            LicenseFormWrapper.IsCancel = false;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            LicenseFormWrapper.IsCancel = true;
            Close();
        }

        private void Window_1_Closed(object sender, EventArgs e)
        {
            // Runs on every close, including the title-bar button, which leaves IsCancel at its
            // previous value.
            LicenseFormWrapper.IsShowingOnStart = false;
            Pools.Close(FormName.LicenseForm);
        }

        private void BuyButtonClicked(object sender, RoutedEventArgs e)
        {
            var wrapper = DataContext as LicenseFormWrapper;
            var url = wrapper.BuyNowUrl;
            OpenLink(url);
        }

        private void OpenLink(string url)
        {
            if (!CheckUri(ref url))
            {
                return;
            }
            //Local and remote links checked
            var startInfo = new ProcessStartInfo(url) {UseShellExecute = true};
            try
            {
                // With UseShellExecute, the URL or path opens in its registered handler; Start can
                // return null when no new process is created, and Close only frees the handle
                // without ending the process.
                var proc = Process.Start(startInfo);
                proc?.Close();
            }
            catch (Win32Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
                // Launch failures are logged and shown together with the URL that was tried.
                ValvinexMessageBox.Show("Install application", ex.Message + "\n" + url, ValvinexMessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The ref parameter lets a normalized path replace the caller's value, so OpenLink starts
        /// the rewritten string.
        /// </summary>
        private bool CheckUri(ref string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            // http, https and mailto links pass unchanged with no further check; anything else
            // goes through PathUtils.NormilizePath with the application's base directory, and the
            // result must exist as a file or directory.
            if (!url.StartsWith("http://") && !url.StartsWith("https://") && !url.StartsWith("mailto:"))
            {
                url = PathUtils.NormilizePath(url, string.Empty, AppDomain.CurrentDomain.BaseDirectory);
                if (!File.Exists(url) && !Directory.Exists(url))
                {
                    return false;
                }
            }
            return true;
        }

        private void FullEvaluationClicked(object sender, RoutedEventArgs e)
        {
            var wrapper = DataContext as LicenseFormWrapper;
            var url = wrapper.FullEvaluationUrl;
            OpenLink(url);
        }

    }
}
