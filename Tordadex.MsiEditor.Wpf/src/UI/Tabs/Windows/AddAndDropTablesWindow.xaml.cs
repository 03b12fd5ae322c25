/*
 * Code-behind for the window for adding and dropping tables, which only loads its content and
 * trims its title bar buttons.
 */
namespace Tordadex.MsiEditor.Wpf.UI.Tabs.Windows
{
    /// <summary>
    /// Interaction logic for AddAndDropTablesWindow.xaml
    /// </summary>
    public partial class AddAndDropTablesWindow
    {
        #region Constructor

        public AddAndDropTablesWindow()
        {
            InitializeComponent();
            // Runs once the native window handle exists, which a constructor call would precede.
            SourceInitialized += (x, y) => { this.HideMinimizeAndMaximizeButtons(); };

        }

        #endregion
    }
}
