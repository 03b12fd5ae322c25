using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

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

            // The window shows the files and registry as trees.
            wrapp.TreeViewIsChecked = true;
        }

        private CreateMSIWrapper Wrapper
        {
            get { return (CreateMSIWrapper)DataContext; }
        }

        /// <summary>
        /// The item selected in a tree is the one the commands and the context menu act on.
        /// </summary>
        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Wrapper.SelectedItem = e.NewValue as TreeViewItemShortNew;
        }

        /// <summary>
        /// The focused tree is the project's (include) tree of its tab (the tree's Tag).
        /// </summary>
        private void Tree_GotFocus(object sender, RoutedEventArgs e)
        {
            Wrapper.CurrentTab = (CreateMsiTabs)((FrameworkElement)sender).Tag;
            Wrapper.InclTreeViewIsFocused = true;
        }

        /// <summary>
        /// Focusing a TreeViewItem selects it, so the menu acts on the right-clicked item.
        /// </summary>
        private void Item_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            (sender as TreeViewItem)?.Focus();
        }

        /// <summary>
        /// The trees' menu is built on every request from DynamicContextMenuWrapper's entries.
        /// </summary>
        private void Tree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var element = e.Source as FrameworkElement;
            if (element == null) return;

            e.Handled = true;
            var dynamicMenu = new ContextMenu
            {
                Style = (Style)FindResource("CommonContextMenuStyle"),
                ItemContainerStyle = (Style)FindResource("CommonMenuItemStyle")
            };
            Wrapper.DynamicContextMenuWrapper.GetMenuItems(dynamicMenu);

            element.ContextMenu = dynamicMenu;
            element.ContextMenu.IsOpen = true;
        }
    }
}
