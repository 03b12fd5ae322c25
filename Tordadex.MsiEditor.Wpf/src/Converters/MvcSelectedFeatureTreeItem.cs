using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.FeatureComponentTab;

using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Converters
{
	/// <summary>
	/// Used for its side effect of copying the selected tree item into
	/// FeatureComponentTabViewModel; the binding itself always gets null.
	/// </summary>
	public class MvcSelectedFeatureTreeItem : IMultiValueConverter
	{
		#region Implementation of IMultiValueConverter

		/// <summary>
		/// Передает выбранный в дереве элемент в модель представления вкладки FeatureComponentTab
		/// </summary>
		/// <param name="values">values[0] - TreeItemBase, выбранный в дереве, values[1] - FeatureComponentTabViewModel</param>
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
            // Any null or unset value, as happens while bindings resolve, does nothing; an array
            // shorter than two entries throws below.
            if (values.Any(value => value == null || value == DependencyProperty.UnsetValue))
            {
                return null;
            }

            // The view model is values[1] and the selected item is values[0].
            var tabViewModel = values[1] as FeatureComponentTabViewModel;
            var selectedItemInFeatureComponentTree = values[0] as TreeItemBase;

            if (selectedItemInFeatureComponentTree == null || tabViewModel == null)
            {
                return null;
            }

                //Если выбрали фичу или компонент
                if (selectedItemInFeatureComponentTree.TreeItemType == TreeItemType.Feature ||
                    selectedItemInFeatureComponentTree.TreeItemType == TreeItemType.Component ||
                    selectedItemInFeatureComponentTree.TreeItemType == TreeItemType.SubComponent)
                {
                    // Обновляем ViewModel (View обновится автоматически)
                    tabViewModel.SelectedItemInFeatureComponentTree = selectedItemInFeatureComponentTree;
                }

			// The binding target always receives null.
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
