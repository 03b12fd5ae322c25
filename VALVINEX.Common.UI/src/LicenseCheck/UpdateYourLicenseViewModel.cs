/*
 * View model for the UpdateYourLicense window, which the about view model and the license gate
 * show when a key is well formed but its license is not active. Its one cached command opens the
 * bound parameter through UrlHelper.
 */
using VALVINEX.Common.UI.Core;
using System;
using System.Windows.Input;

namespace VALVINEX.Common.UI.LicenseCheck
{
    class UpdateYourLicenseViewModel : ViewModelBase
    {
        #region Fields

        private ICommand urlCommand;
        #endregion

        #region Ctors
        public UpdateYourLicenseViewModel() { }
        #endregion

        #region Commands

        public ICommand UrlCommand
        {
            get
            {
                return urlCommand ?? (urlCommand = new Command(OnUrl));
            }
        }

        /// <summary>
        /// A non-string parameter becomes null, which UrlHelper.OpenLink ignores.
        /// </summary>
        private void OnUrl(object param)
        {
            VALVINEX.Common.UI.Helpers.UrlHelper.OpenLink(param as String);
        }
        #endregion Commands
    }
}
