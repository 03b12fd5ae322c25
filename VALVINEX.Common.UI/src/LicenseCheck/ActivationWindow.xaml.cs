namespace VALVINEX.Common.UI.LicenseCheck
{
    /// <summary>Shown when no usable licence is saved; its data context is the LicenseCheckModel.</summary>
    public partial class ActivationWindow
    {
        public ActivationWindow()
        {
            InitializeComponent();
        }
    }
}
