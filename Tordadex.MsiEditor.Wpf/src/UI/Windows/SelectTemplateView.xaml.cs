/*
 * Template selection dialog, bound either by XAML or by a view model the caller passes in.
 */
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.UI.Windows
{
    /// <summary>
    /// Interaction logic for SelectTemplateView.xaml
    /// </summary>
    public partial class SelectTemplateView
    {

        public SelectTemplateView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Use this overload to supply the view model directly.
        /// </summary>
        public SelectTemplateView(SelectTemplateViewModel context)
        {
            InitializeComponent();
            this.DataContext = context;

        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown by ShowDialog, which then returns true.
            DialogResult = true;
        }
    }
}
