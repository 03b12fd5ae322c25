using System.Windows;
using MSIGeneratorWPF.BAL.Wrappers;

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

        /// <summary>
        /// Adds the typed pool location unless CheckSamePathInListValidatiobRule refused it (the
        /// refused text never reaches PoolLocation, which keeps the last accepted one).
        /// </summary>
        private void AddPoolLocationClick(object sender, RoutedEventArgs e)
        {
            if (!tbPoolLocation.HasError)
            {
                ((ProfileSettingsWrapper)DataContext).AddPoolLocationCommand.Execute(null);
            }
        }
    }
}
