using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using System;
using System.Windows;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        // Home leaves the project for the start screen (asking to save unsaved changes).
        private void Home_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as CreateMSIWrapper)?.HomeScreen(null);
        }

        public MainWindow()
        {
            InitializeComponent();

            
            // A missing pooled wrapper, or one of another type, yields null and stops
            // construction.
            var wrapp = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            if(wrapp == null)
            {
                throw new ArgumentNullException(nameof(wrapp));
            }
            // The window opens with the tree view (the registry tab's view mode buttons switch it);
            // set before the bindings read it, as the flag raises no change.
            wrapp.TreeViewIsChecked = true;
            this.DataContext = wrapp;

            // Both show and hide transitions reach the wrapper.
            this.IsVisibleChanged += (object sender, DependencyPropertyChangedEventArgs args) =>
            {
                wrapp.VisibleChange(args);
            };

            Closing += (sender, args) =>
            {
                if(IsVisible)
                {
                    wrapp.Closing(args);
                }
            };
        }
    }
}
