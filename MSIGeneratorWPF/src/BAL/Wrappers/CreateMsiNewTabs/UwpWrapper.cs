using System.ComponentModel;
using BusinessLayer.Common.Events;
using BusinessLayer.DiffModel.AppX;
using GalaSoft.MvvmLight.Messaging;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The UWP (AppX/MSIX) package page of the application tab: the project's AppX properties.
    /// </summary>
    public class UwpWrapper : BasicWrapper
    {
        private readonly CreatePackageContext context;

        public UwpWrapper(CreatePackageContext context)
        {
            this.context = context;
            // The package logo is set later (AppXPackageProperties.InitLogo sends this event).
            Messenger.Default.Register<AppxPropertiesEvent>(this, e => OnPropertyChanged(new PropertyChangedEventArgs(nameof(LogoImageVM))));
        }

        public AppXPackageProperties AppXProperties => context.DiffModel.AppXProperties;

        /// <summary>
        /// The package logo file (UwpPackageControl's AppxLogoImage shows it).
        /// </summary>
        public string LogoImageVM => AppXProperties.Scale100LogoSettings.LogoFilePath;
    }
}
