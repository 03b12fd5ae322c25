/*
 * Code-behind that only loads the XAML. Unlike the component and feature parameter controls, it
 * assigns no DataContext of its own.
 */
using System.Windows.Controls;

using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
    /// <summary>
    /// Interaction logic for ShortcutParametersControl.xaml
    /// </summary>
    public partial class ShortcutParametersControl : UserControl
    {
        public ShortcutParametersControl()
        {
            InitializeComponent();
        }
    }
}
