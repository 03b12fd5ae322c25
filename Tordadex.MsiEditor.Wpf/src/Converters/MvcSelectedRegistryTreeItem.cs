using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;

namespace Tordadex.MsiEditor.Wpf.Converters
{
	/// <summary>
	/// Used for its side effect of copying the selected registry key into RegistryTabViewModel; the
	/// binding itself always gets null.
	/// </summary>
	public class MvcSelectedRegistryTreeItem : IMultiValueConverter
	{
	    #region Implementation of IMultiValueConverter

	    /// <summary>
	    /// Передает выбранный в дереве ключ реестра в модель представления вкладки RegistryTab
	    /// </summary>
	    /// <param name="values">values[0] - RegistryTreeItem, выбранный в дереве, values[1] - RegistryTabViewModel</param>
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
            // Any null or unset value does nothing; an array shorter than two entries throws at
            // the index below.
            if (values.Any(value => value == null || value == DependencyProperty.UnsetValue))
            {
                return null;
            }

            var tabViewModel = values[1] as RegistryTabViewModel;
            var selectedRegistryInTree = values[0] as RegistryTreeItem;

            if (selectedRegistryInTree == null || tabViewModel == null)
            {
                return null;
            }

	        // Only a RegistryTreeItem is passed on; other item types are dropped by the null check
	        // above.
	        tabViewModel.SelectedRegistryInTree = selectedRegistryInTree;
	        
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
