namespace VALVINEX.Common.UI.LicenseCheck
{
    /// <summary>Renewal notice for a key that is well formed but no longer active.</summary>
    public partial class UpdateYourLicense
    {
        public UpdateYourLicense()
        {
            InitializeComponent();
        }
    }
}
