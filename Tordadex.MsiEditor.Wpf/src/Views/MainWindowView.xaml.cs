/*
 * Code-behind for the main window: it routes the save, undo and redo commands, tab selection and
 * window closing to the MainWindowViewModel held in DataContext. If DataContext is not that view
 * model, every handler does nothing or reports the command as unavailable. Tab changes are passed
 * to the current package view, and the tab control is reset to the package's tab when the change
 * does not take. Closing is always cancelled first, then redone only after the view model agrees.
 */
using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels;
using CommonServiceLocator;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;
using VALVINEX.Common.UI.TreeListSupport;


namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for MainWindowView.xaml
    /// </summary>
    public partial class MainWindowView : Window
    {
        public MainWindowView()
        {
            var themeAssembly = Assembly.Load("DevExpress.Xpf.Themes.Office2013DarkGray.v14.2");
            // The window's dispatcher is registered with the helper before the service locator
            // hands out IDispatcherHelper, whose UIDispatcher is then queried.
            CommonUIDispatcherHelper.SetDispatcher(this.Dispatcher);
            var dispatcherHelper = ServiceLocator.Current.GetInstance<IDispatcherHelper>();
            dispatcherHelper.UIDispatcher.CheckAccess();
            InitializeComponent();
        }

        #region Command bindings
        
        
        private async void SaveFile_CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(this.DataContext is MainWindowViewModel viewModel))
                return;
            // Moving focus away lets a binding that updates on lost focus push an edit still in
            // progress into the view model before SaveMsi runs.
            Keyboard.ClearFocus();
            await viewModel.SaveMsi();
        }

        private void SaveFile_CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (!(this.DataContext is MainWindowViewModel viewModel))
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = viewModel.CanSaveMsi(checkMsiStateChanging: true);
        }

        private void Undo_CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(this.DataContext is MainWindowViewModel viewModel))
                return;
            viewModel.Undo();
        }

        private void Undo_CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (!(this.DataContext is MainWindowViewModel viewModel))
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = viewModel.CanUndo();
        }

        private void Redo_CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(DataContext is MainWindowViewModel viewModel))
                return;
            viewModel.Redo();
        }

        private void Redo_CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (!(DataContext is MainWindowViewModel viewModel))
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = viewModel.CanRedo();
        }

        
        #endregion Command Bindings

        /// <summary>
        /// A chosen tab is handed to the open package's SelectedTab (the registry tab's gate runs there). When the gate
        /// stops, the tab control goes back to the tab the package shows and the failure goes on as other gated jobs' do
        /// (a binding would swallow it and leave the registry tab shown).
        /// </summary>
        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tabs = (TabControl)sender;
            var view = (DataContext as MainWindowViewModel)?.CurrentView;
            // SelectionChanged is a routed event, so selectors nested in a tab raise it here too;
            // the OriginalSource check drops those. The handler also returns when no package is
            // open, when the item is not a main tab, or when it is already the package's tab. That
            // last case covers the SelectionChanged raised by the reset in the finally block
            // below.
            if (e.OriginalSource != tabs || view == null || !(tabs.SelectedItem is IMainTabItemViewModel chosen) || chosen == view.SelectedTab)
            {
                return;
            }

            try
            {
                view.SelectedTab = chosen;
            }
            finally
            {
                // The finally block runs whether the setter succeeded, refused or threw. If
                // SelectedTab did not change, the control is pointed back at it. SetCurrentValue
                // keeps any binding on SelectedItem in place, and an exception still propagates
                // afterwards.
                if (tabs.SelectedItem != view.SelectedTab)
                {
                    tabs.SetCurrentValue(Selector.SelectedItemProperty, view.SelectedTab);
                }
            }
        }

        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!(this.DataContext is MainWindowViewModel viewModel))
                return;
            
            // The handler is async and the close would go ahead once it reaches its await, so it
            // is cancelled up front whatever the view model decides.
            e.Cancel = true;

            if ( await viewModel.ProceedCloseWindow())
            {
                try
                {
                    // Unsubscribing first stops the second Close from re-entering this handler and
                    // cancelling itself again.
                    this.Closing -= Window_Closing;
                    Close();
                }
                catch (InvalidOperationException) // Since it throws when closing artificially in the window XAML designer
                {
                    e.Cancel = false;
                }
            }
        }
    }
}
