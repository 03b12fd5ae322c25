/*
 * Code-behind for the application tab, which gives out its view model through the main-tab-item
 * interface.
 */
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;


namespace Tordadex.MsiEditor.Wpf.UI.Tabs
{
    /// <summary>
    /// Interaction logic for ApplicationTabView.xaml
    /// </summary>
    public partial class ApplicationTabView : IMainTabItemControl
    {
        public ApplicationTabView()
        { InitializeComponent(); }

        #region IMainTabItem Members
        public IMainTabItemViewModel GetMainTabItemViewModel()
        {
            // An unset context is first pulled from its binding, so an early caller still gets the
            // view model.
            if (DataContext == null)
            GetBindingExpression(DataContextProperty).UpdateTarget();
            // Null when the context is not a tab item view model.
            return DataContext as IMainTabItemViewModel;
            
        }
        #endregion        
    }
}
