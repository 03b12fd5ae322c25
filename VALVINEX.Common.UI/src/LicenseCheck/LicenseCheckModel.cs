/*
 * Runs the license gate for the application. It asks the license service about the saved key,
 * shows the activation, about or update dialog that fits, then reports whether a valid and active
 * key is saved. The activation window gets this object as its DataContext, so its URL, enter-key
 * and buy commands run here. Entering a key opens the about window in register mode and closes the
 * activation window once the key passes. CheckLicenseOnStartup ends the application when the gate
 * fails.
 */
using VALVINEX.Common.Logging;
using VALVINEX.Common.UI.Core;
using VALVINEX.Common.UI.Helpers;
using VALVINEX.Common.Utils.LicenseChecking;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace VALVINEX.Common.UI.LicenseCheck
{
    public class LicenseCheckModel
    {
        #region Fields

        private readonly AboutWindowViewModelParameters aboutWindowViewModelParameters;
        private readonly ILicenseCheckService licenseCheckService;
        /// <summary>
        /// The activation window last shown, kept so EnterLicenseKey can close it after a
        /// successful registration.
        /// </summary>
        private ActivationWindow activationWindow;
        private ICommand urlCommand;
        #endregion

        #region Ctors

        public LicenseCheckModel(ILicenseCheckService licenseCheckService, AboutWindowViewModelParameters aboutWindowViewModelParameters)
        {
            if (licenseCheckService == null) throw new ArgumentNullException("licenseCheckService");

            this.licenseCheckService = licenseCheckService;
            this.aboutWindowViewModelParameters = aboutWindowViewModelParameters;
        }
        #endregion

        #region Methods

        static readonly string ViewModelTag = "[CheckLicense]";

        public bool CheckLicenseRuntime()
        {
            // The branches exclude each other, so one call shows at most one of these dialog
            // paths; a valid and active key shows nothing.
            if (!licenseCheckService.IsSavedLicenseExists())
            {
                activationWindow = new ActivationWindow();
                activationWindow.DataContext = this;
                activationWindow.ShowDialog();
            }
            else if (!licenseCheckService.IsSavedKeyValid())
            {
                // A saved but invalid key goes straight to the about window, with no window to
                // close afterwards.
                OpenAboutForm(null, true);
            }
            else if (!licenseCheckService.IsSavedKeyValidAndLicenseIsActive())
            {
                var window = new UpdateYourLicense();
                var updateYourLicenseViewModel = new UpdateYourLicenseViewModel();
                window.DataContext = updateYourLicenseViewModel;
                window.ShowDialog();

                // After the update dialog the activation window follows, so another key can still
                // be entered.
                activationWindow = new ActivationWindow();
                activationWindow.DataContext = this;
                activationWindow.ShowDialog();
            }
            // Checked again after the dialogs because they may have saved a key. For example, a
            // missing license that the user registers through the about window ends with true.
            if (!licenseCheckService.IsSavedKeyValidAndLicenseIsActive())
            {
                return false;
            }
            return true;
        }

        public void CheckLicenseOnStartup()
        {
            if (!CheckLicenseRuntime())
            {
                // Exit code 0 is used even though the gate failed.
                Application.Current.Shutdown(0);
            }
        }

        #region Commands

        public ICommand UrlCommand
        {
            get
            {
                return urlCommand ?? (urlCommand = new Command(OnUrl));
            }
        }

        private void OnUrl(object param)
        {
            // A non-string parameter becomes null, and UrlHelper.OpenLink returns without doing
            // anything for null or empty input.
            UrlHelper.OpenLink(param as string);
        }
        #endregion Commands



        #region Commands

        #region Command - EnterLicenseKey

        ICommand enterLicenseKeyCommand;
        public ICommand EnterLicenseKeyCommand
        {
            get
            {
                return enterLicenseKeyCommand ?? (enterLicenseKeyCommand = new Command(EnterLicenseKeyCommandExecute));
            }
        }

        private void EnterLicenseKeyCommandExecute(object obj)
        {
            Logger.Log(LogLevel.Info, ViewModelTag + "[UserActionTag] EnterLicenseKeyCommand.");

            // Passes the open activation window so it can be closed if the key the user enters is
            // accepted.
            OpenAboutForm(activationWindow, false);
        }

        #endregion Command - EnterLicenseKey

        #region Command - OpenBuyNow

        ICommand buyNowCommand;
        public ICommand BuyNowCommand
        {
            get
            {
                return buyNowCommand ?? (buyNowCommand = new Command(BuyNowCommandExecute));
            }
        }

        private void BuyNowCommandExecute(object obj)
        {
            Logger.Log(LogLevel.Info, ViewModelTag + "[UserActionTag] EnterLicenseKeyCommand.");

            Process.Start("http://vendor.example/purchase/");
        }

        #endregion Command - OpenBuyNow
        #endregion Commands

        private void OpenAboutForm(Window windowToClose, bool launchRegisterFunction)
        {
            // Makes the about view model start unregistered, so its button reads Register. These
            // values stay on the shared parameters object after the call.
            aboutWindowViewModelParameters.OpenRegisterTab = true;
            aboutWindowViewModelParameters.LaunchRegisterFunction = launchRegisterFunction;
            var aboutWindowViewModel = new AboutWindowViewModelBase(aboutWindowViewModelParameters);
            var window = new AboutWindow.AboutWindowView();
            window.DataContext = aboutWindowViewModel;
            window.ShowDialog();
            // The activation window closes only when the about dialog left a valid and active key;
            // otherwise it stays open for another try.
            if (windowToClose != null && licenseCheckService.IsSavedKeyValidAndLicenseIsActive())
            {
                windowToClose.Close();
            }
        }

        #endregion
    }
}
