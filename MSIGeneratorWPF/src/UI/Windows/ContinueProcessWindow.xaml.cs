/*
 * Modal dialog that asks whether to continue or restart. Each button passes true or false to
 * FinilizeWindowProcessing. That method sets DialogResult, copies the same answer into ReturnValue
 * and closes the window. On load, a fresh ContinuedProcessWrapper becomes the data context and is
 * given this window.
 */
using MSIGeneratorWPF.BAL.Wrappers;
using System.Windows;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// Interaction logic for ContinueProcessWindow.xaml
    /// </summary>
    public partial class ContinueProcessWindow : Window
    {
        private bool _isDone;

        public ContinueProcessWindow()
        {
            InitializeComponent();
        }

        public bool? ReturnValue { get; set; }

        private void FinilizeWindowProcessing(bool? returnResult)
        {
            _isDone = true;

            // Setting DialogResult requires the window to have been opened with ShowDialog.
            // ReturnValue keeps the answer readable after Close.
            DialogResult = returnResult;
            ReturnValue = returnResult;
            Close();
        }

        private void StackPanel_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = new ContinuedProcessWrapper();
            _isDone = false;

            (this.DataContext as ContinuedProcessWrapper).CurrentWindow = this;
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            FinilizeWindowProcessing(true);
        }

        private void btnReStart_Click(object sender, RoutedEventArgs e)
        {
            FinilizeWindowProcessing(false);
        }
    }
}
