/*
 * Backs the about window with product and license details and handles registration of a product
 * key. The constructor takes the license service from the parameters object, works out the
 * starting registered state, sets the button caption, loads the saved key and copies the license
 * details from the service. Commands are built on first read and cached, and most of them pass a
 * URL or path from the parameters to the base class's open helpers. Register checks the entered
 * key through the service and the parameter callbacks, then always resets the caption and rereads
 * the details, so each click ends with the view matching the service.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Input;
using System.Reflection;
using VALVINEX.Common.UI.AboutWindow;
using VALVINEX.Common.Utils.LicenseChecking;
using VALVINEX.Common.UI.Core;

namespace VALVINEX.Common.UI.LicenseCheck
{
    public class AboutWindowViewModelBase : AboutWindowViewModel
    {
        private string buttonName;

        private ICommand buyNowCommand;

        private ICommand downloadNewVersionCommand;

        private ICommand exitCommand;

        private bool isRegistered;

        private ICommand openHomepageCommand;

        private ICommand openLicenseAgreementCommand;

        private ICommand openSupportPortalCommand;

        private string purchaseDate;

        private string regName;

        private ICommand registerCommand;

        private string serialKey;

        private uint userLicensesNumber;

        private string validTo;

        private bool isUnlimited;

        private ILicenseCheckService licenseCheckService;

        /// <summary>
        /// Kept as given; captions, URLs, callbacks and the image URI are read from it on each
        /// access or command run, so later changes to the object show up.
        /// </summary>
        private AboutWindowViewModelParameters aboutWindowViewModelParameters;

        #region Constructors

        public AboutWindowViewModelBase(AboutWindowViewModelParameters aboutWindowViewModelParameters)
        {
            this.aboutWindowViewModelParameters = aboutWindowViewModelParameters;

            licenseCheckService = aboutWindowViewModelParameters.LicenseCheckService;

            // A non-null OpenRegisterTab overrides the service: true starts the view unregistered
            // and false starts it registered. Null falls back to the service's IsLicensed.
            IsRegistered = aboutWindowViewModelParameters.OpenRegisterTab != null ? !aboutWindowViewModelParameters.OpenRegisterTab.GetValueOrDefault()
                            : licenseCheckService.Details.IsLicensed;

            // Runs after IsRegistered is set so the caption matches: true gives "Change product
            // key", false gives "Register".
            SetButtonName();

            // Preloading the saved key means a Register click with no typing validates that key.
            SerialKey = licenseCheckService.SavedKey;

            RefreshRegInfo();
        }

        #endregion

        #region Properties

        public AboutWindowViewModelParameters AboutWindowViewModelParameters
        {
            get
            {
                return aboutWindowViewModelParameters;
            }
        }

        public override string TitleValue
        {
            get
            {
                return aboutWindowViewModelParameters.TitleValue;
            }
        }
        public override string ButtonName
        {
            get
            {
                return buttonName;
            }
            set
            {
                buttonName = value;
                OnPropertyChanged("ButtonName");
            }
        }

        string orderId;
        public override string OrderId
        {
            get
            {
                return orderId;
            }
            protected set
            {
                orderId = value;
                // The expression form names the property for change notification. The setters are
                // protected, so outside code cannot change the details; RefreshRegInfo fills them.
                this.OnPropertyChanged(() => OrderId);
            }
        }

        string issuedOn;
        public override string IssuedOn
        {
            get
            {
                return issuedOn;
            }
            protected set
            {
                issuedOn = value;
                this.OnPropertyChanged(() => IssuedOn);
            }
        }

        string licenseType;
        public override string LicenseType
        {
            get
            {
                return licenseType;
            }
            protected set
            {
                licenseType = value;
                this.OnPropertyChanged(() => LicenseType);
            }
        }

        string maintenanceLeft;
        public override string MaintenanceLeft
        {
            get
            {
                return maintenanceLeft;
            }
            protected set
            {
                maintenanceLeft = value;
                this.OnPropertyChanged(() => MaintenanceLeft);
            }
        }

         string licenseHolder;
        public override string LicenseHolder
        {
            get
            {
                return licenseHolder;
            }
            protected set
            {
                licenseHolder = value;
                this.OnPropertyChanged(() => LicenseHolder);
            }
        }

        #endregion

        #region Commands

        #region Command - BuyNow

        public override ICommand BuyNowCommand
        {
            get
            {
                // Built on first read and cached, so every binding gets the same command instance;
                // the other command properties follow the same pattern.
                return buyNowCommand ?? (buyNowCommand = new Command(param => OpenBuyNowPage()));
            }
        }

        #endregion

        public override string CopyrightText
        {
            get
            {
                return ((AssemblyCopyrightAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright;
            }
            protected set
            {
            }
        }

        #region Command - DownloadNewVersion

        public override ICommand DownloadNewVersionCommand
        {
            get
            {
                return downloadNewVersionCommand ?? (downloadNewVersionCommand = new Command(param => DownloadNewVersion()));
            }
        }

        #endregion

        public override bool IsUnlimited
        {
            get
            {
                return isUnlimited;
            }
            protected set
            {
                isUnlimited = value;
                OnPropertyChanged("IsUnlimited");
            }
        }

        #region Command - Register

        public override ICommand EnterRegInfoCommand
        {
            get
            {
                // The second lambda makes the command always executable; the checks happen inside
                // Register.
                return registerCommand ?? (registerCommand = new Command(param => Register(), param => true));
            }
        }

        #endregion

        #region Command - Exit

        public override ICommand ExitCommand
        {
            get
            {
                return exitCommand ?? (exitCommand = new Command(CloseWindow, param => true));
            }
        }

        #endregion

        public override bool IsNewVersionAvailable
        {
            get
            {
                // Read from the parameters on every get; the empty setter ignores assignments.
                return aboutWindowViewModelParameters.IsNewVersionAvailable;
            }
            protected set
            {
            }
        }

        public override bool IsRegistered
        {
            get
            {
                return isRegistered;
            }
            protected set
            {
                isRegistered = value;
                OnPropertyChanged("IsRegistered");
            }
        }

        public override string NewVersion
        {
            get
            {
                return aboutWindowViewModelParameters.NewVersionAboutWindowCaption;
            }
            protected set
            {
            }
        }

        #region Command - OpenHomepage

        public override ICommand OpenHomepageCommand
        {
            get
            {
                return openHomepageCommand ?? (openHomepageCommand = new Command(param => OpenProductPage()));
            }
        }

        #endregion

        #region Command - OpenLicenseAgreement

        public override ICommand OpenLicenseAgreementCommand
        {
            get
            {
                return openLicenseAgreementCommand ?? (openLicenseAgreementCommand = new Command(param => OpenLicense()));
            }
        }

        #endregion

        #region Command - OpenSupportPortal

        public override ICommand OpenSupportPortalCommand
        {
            get
            {
                return openSupportPortalCommand ?? (openSupportPortalCommand = new Command(param => OpenLinkInBrowser(aboutWindowViewModelParameters.SupportPortalUrl)));
            }
        }

        #endregion

        #region Overrides of AboutWindowViewModel

        public override ImageSource ProductImage
        {
            get
            {
                // A new BitmapImage is built from ProductImageUri on every read; assignments are
                // ignored.
                return new System.Windows.Media.Imaging.BitmapImage(aboutWindowViewModelParameters.ProductImageUri);
            }
            set
            {
            }
        }

        #endregion

        public override string ProductName
        {
            get
            {
                // Uses the entry assembly, so this is the host application's file description, not
                // this library's.
                return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileDescription;
            }
            protected set
            {
            }
        }

        public override string ProductVersion
        {
            get
            {
                return Assembly.GetEntryAssembly().GetName().Version.ToString(4);
            }
            protected set
            {
            }
        }

        public override string SerialKey
        {
            get
            {
                return serialKey;
            }
            // Public setter so the key typed into the view lands here for Register to check.
            set
            {
                serialKey = value;
                OnPropertyChanged("SerialKey");
            }
        }

        public override string ValidTo
        {
            get
            {
                return validTo;
            }
            protected set
            {
                validTo = value;
                OnPropertyChanged("ValidTo");
            }
        }
        #endregion

        #region Hidden Methods

        private void DownloadNewVersion()
        {
            OpenLinkInBrowser(aboutWindowViewModelParameters.DownloadProductUrl);
        }
        private void OpenBuyNowPage()
        {
            OpenLinkInBrowser(aboutWindowViewModelParameters.BuyNowLink);
        }
        private void OpenLicense()
        {
            OpenInExplorer(aboutWindowViewModelParameters.EditorLicenseFilePath);
        }

        private void OpenProductPage()
        {
            OpenLinkInBrowser(aboutWindowViewModelParameters.ProductPage);
        }

        /// <summary>
        /// Copies each detail from the service's Details object. It is called at construction and
        /// after every Register, so the shown values follow a newly saved key.
        /// </summary>
        private void RefreshRegInfo()
        {
            OrderId = licenseCheckService.Details.OrderId;
            IssuedOn = licenseCheckService.Details.LicenseStartDateString;
            LicenseType = licenseCheckService.Details.LicenseType;
            MaintenanceLeft = licenseCheckService.Details.MaintenanceLeft;
            IsUnlimited = licenseCheckService.Details.IsUnlimited;
            ValidTo = licenseCheckService.Details.ValidTo;
            LicenseHolder = licenseCheckService.Details.HolderName;
        }

        private void Register()
        {
            // When already registered, a click only switches to the unregistered state; nothing is
            // checked or saved, and the next click goes through validation.
            if (IsRegistered)
            {
                IsRegistered = !IsRegistered;
            }
            else
            {
                // Checks go from weakest to strictest: empty, then structure, then structure plus
                // an active license. Only a key passing all three is saved.
                if (string.IsNullOrEmpty(SerialKey))
                {
                    aboutWindowViewModelParameters.ShowEmptySerial.Invoke();
                }
                else if (!licenseCheckService.IsLicenseStructureValid(SerialKey))
                {
                    aboutWindowViewModelParameters.ShowInvalidSerial.Invoke();
                }
                else if (!licenseCheckService.IsLicenseStructureValidAndLicenseIsActive(SerialKey))
                {
                    // A well-formed but inactive key opens the update dialog modally; IsRegistered
                    // stays false and nothing is saved.
                    var window = new UpdateYourLicense();
                    var updateYourLicenseViewModel = new UpdateYourLicenseViewModel();
                    window.DataContext = updateYourLicenseViewModel;
                    window.ShowDialog();
                }
                else
                {
                    // SaveSerial is supplied by the caller. The registered state is then taken
                    // from the service's IsLicensed rather than set to true.
                    aboutWindowViewModelParameters.SaveSerial.Invoke(SerialKey);

                    IsRegistered = licenseCheckService.Details.IsLicensed;
                }
            }
            // Runs on every branch, including the toggle, so the caption and details always match
            // after a click.
            SetButtonName();

            RefreshRegInfo();
        }
        private void SetButtonName()
        {
            ButtonName = IsRegistered ? "Change product key" : "Register";

            OnPropertyChanged("ButtonName");
        }

        #endregion
    }
}
