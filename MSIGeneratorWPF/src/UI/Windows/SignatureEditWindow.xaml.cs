namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// Interaction logic for SignatureEditWindow.xaml
    /// </summary>
    public partial class SignatureEditWindow
    {
        /// <summary>
        /// Has no logic beyond loading its XAML.
        /// </summary>
        public SignatureEditWindow()
        {
            InitializeComponent();
        }
    }
}
