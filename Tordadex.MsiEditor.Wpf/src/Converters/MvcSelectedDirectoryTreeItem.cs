using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;
using Tordadex.MsiEditor.Wpf.ViewModels.Tree;

using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Configuration;

using System.Windows.Threading;

namespace Tordadex.MsiEditor.Wpf.Converters
{
	/// <summary>
	/// Used for its side effect of copying the selected directory into FilesTabViewModel; the
	/// binding itself always gets null.
	/// </summary>
	public class MvcSelectedDirectoryTreeItem : IMultiValueConverter
	{
	    #region Implementation of IMultiValueConverter

	    /// <summary>
	    /// Передает выбранную в дереве директорию в модель представления вкладки FilesTab
	    /// </summary>
	    /// <param name="values">values[0] - UIDirectoryTreeItem, выбранный в дереве, values[1] - FilesTabViewModel</param>
	    /// <param name="targetType">
	    /// The target type.
	    /// </param>
	    /// <param name="parameter">
	    /// The parameter.
	    /// </param>
	    /// <param name="culture">
	    /// The culture.
	    /// </param>
	    /// <returns>
	    /// The System.Object.
	    /// </returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
	    {
            // Fewer than two values, or any null or unset value, as happens while bindings
            // resolve, does nothing.
            if (values.Length < 2 || values.Any(value => value == null || value == DependencyProperty.UnsetValue))
            {
                return null;
            }

            var filesTabViewModel = values[1] as FilesTabViewModel;
            var selectedDirectoryInTree = values[0] as UIDirectoryTreeItem;

            if (selectedDirectoryInTree == null || filesTabViewModel == null)
            {
                return null;
            }

            // The setter on the view model is what acts on the selection; this converter does no
            // more than pass it on.
            filesTabViewModel.SelectedDirectoryInTree = selectedDirectoryInTree;

	        return null;
	    }

	    /// <summary>
	    /// The convert back.
	    /// </summary>
	    /// <param name="value">
	    /// The value.
	    /// </param>
	    /// <param name="targetTypes">
	    /// The target types.
	    /// </param>
	    /// <param name="parameter">
	    /// The parameter.
	    /// </param>
	    /// <param name="culture">
	    /// The culture.
	    /// </param>
	    /// <returns>
	    /// The System.Object[].
	    /// </returns>
	    /// <exception cref="NotImplementedException">
	    /// </exception>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
	    {
	        throw new NotImplementedException();
	    }

	    #endregion
	}
}
