/*
 * Code-behind for the package designer tab, which gives out its view model through the
 * main-tab-item interface.
 */
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;

namespace Tordadex.MsiEditor.Wpf.UI.Tabs
{
    /// <summary>
    /// Interaction logic for PackageDesignerView.xaml
    /// </summary>
    public partial class PackageDesignerView : IMainTabItemControl
    {
        public PackageDesignerView()
        {
            InitializeComponent();
        }

       

        #region IMainTabItem Members

        public IMainTabItemViewModel GetMainTabItemViewModel()
        {
            // Without a context yet, the DataContext binding is pushed to the view first, so a
            // caller gets the view model before the view is bound.
            if (DataContext == null)
                GetBindingExpression(DataContextProperty).UpdateTarget();
            return DataContext as IMainTabItemViewModel;
        }

        #endregion
    }
}
