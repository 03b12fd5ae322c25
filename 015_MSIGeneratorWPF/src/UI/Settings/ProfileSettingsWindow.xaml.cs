using System.Windows;

namespace MSIGeneratorWPF.UI.Settings
{
    /// <summary>
    /// A profile's settings (ProfileSettingsWrapper): name, shortcut and file type rules, merge module locations.
    /// </summary>
    public partial class ProfileSettingsWindow : Window
    {
        public ProfileSettingsWindow()
        {
            InitializeComponent();
        }
    }
}
