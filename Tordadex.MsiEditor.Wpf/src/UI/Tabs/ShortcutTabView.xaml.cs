/*
 * Code-behind for a main tab that exposes its bound view model through IMainTabItemControl.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;

namespace Tordadex.MsiEditor.Wpf.UI.Tabs
{
    /// <summary>
    /// Interaction logic for ShortcutTabView.xaml
    /// </summary>
    public partial class ShortcutTabView : UserControl, IMainTabItemControl
    {
        public ShortcutTabView()
        {
            InitializeComponent();
        }

        public IMainTabItemViewModel GetMainTabItemViewModel()
        {
            // While DataContext is still null, UpdateTarget re-reads the binding source
            // immediately so the caller gets the view model rather than null. This requires
            // DataContext to be bound.
            if (DataContext == null)
            {
                BindingExpression bindingExpression = GetBindingExpression(DataContextProperty);
                bindingExpression.UpdateTarget();
            }

            // Null if the context is another type.
            return DataContext as IMainTabItemViewModel;
        }
    }
}
