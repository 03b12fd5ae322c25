/*
 * Code-behind for a main tab that hands its view model to callers through IMainTabItemControl.
 */
using System.Windows;
using System.Windows.Controls;

using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.UI.Tabs
{
    /// <summary>
    /// Interaction logic for PropertyTabView.xaml
    /// </summary>
    public partial class PropertyTabView : UserControl, IMainTabItemControl
    {
        public PropertyTabView()
        {
            InitializeComponent();
        }

        public IMainTabItemViewModel GetMainTabItemViewModel()
        {
            // A null DataContext means the binding has not yet produced a value. UpdateTarget
            // forces it now. This expects DataContext to be bound, since the expression is used
            // unchecked.
            if (DataContext == null)
            {
                BindingExpression bindingExpression = GetBindingExpression(DataContextProperty);
                bindingExpression.UpdateTarget();
            }

            // Yields null when the context is not an IMainTabItemViewModel.
            return DataContext as IMainTabItemViewModel;
        }
    }
}
