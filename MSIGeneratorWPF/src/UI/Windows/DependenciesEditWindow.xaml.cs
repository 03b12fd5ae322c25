namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// Interaction logic for DependenciesEditWindow.xaml
    /// </summary>
    public partial class DependenciesEditWindow
    {
        /// <summary>
        /// Has no logic beyond loading its XAML.
        /// </summary>
        public DependenciesEditWindow()
        {
            InitializeComponent();
        }
    }
}
