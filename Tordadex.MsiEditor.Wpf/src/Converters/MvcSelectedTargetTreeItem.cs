using System;
using System.Windows;
using System.Windows.Data;

using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.ViewModels.Tree;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Used for its side effect of copying the selected target item into
    /// SelectFileOrFolderDialogViewModel; the binding itself always gets null.
    /// </summary>
    public class MvcSelectedTargetTreeItem : IMultiValueConverter
	{
	    #region Implementation of IMultiValueConverter

	    /// <summary>
	    /// Передает выбранный в дереве элемент в модель представления диалога выбора файла или папки
	    /// </summary>
	    /// <param name="values">values[0] - UITargetTreeItem, выбранный в дереве, values[1] - SelectFileOrFolderDialogViewModel</param>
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
            if (values.Length < 2)
            {
                if (values[2] == null || values[2] == DependencyProperty.UnsetValue)
                { 
                    return null;
                }
            }

            // A null or unset values[1] fails this cast, so the method returns null without
            // touching anything.
            var dialogViewModel = values[1] as SelectFileOrFolderDialogViewModel;

            if (dialogViewModel == null)
            {
                return null;
            }

            // Unlike the other tree converters, a null or non-UITargetTreeItem values[0] is still
            // assigned, so the selection is cleared.
            var selectedTagetTreeItem = values[0] as UITargetTreeItem;

	        dialogViewModel.SelectedTagetTreeItem = selectedTagetTreeItem;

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
