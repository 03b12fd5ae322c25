using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Tordadex.MsiEditor.Wpf.UI.Controls;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;

using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Hands the parameter panel its view model for the item picked in the feature tree; values[0]
    /// is the panel, values[1] the item, values[2] the EnableUnselect flag.
    /// </summary>
    public class MvcCreateViewModelForFeatureParametres : IMultiValueConverter
    {
        #region Implementation of IMultiValueConverter

        /// <summary>
        /// Используется для создания новой модели представления для правой вкладки FeatureComponentTab
        /// </summary>
        /// <param name="values">values[1] - TreeItemBase TreeItem, values[2] - Bool, значение EnableUnselect у Tree</param>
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
            // values needs at least three entries, or the index throws; a missing or non-tree item
            // gives null.
            var element = values[1] as TreeItemBase;
            if (element == null)
            {
                return null;
            }

            bool enableUnselect = false;
            // The flag is read from its text form, so true and "True" both count; anything else,
            // including null, leaves it false.
            if (values[2] != null)
            {
                bool.TryParse(values[2].ToString(), out enableUnselect);
            }

            TreeItemBase treeItem = values[1] as TreeItemBase;
            switch (treeItem.TreeItemType)
            {
                //Если выбрали фичу
                case TreeItemType.Feature:
                    // Each branch reuses the view model that the panel created for itself, and
                    // returns null if the panel or its DataContext has the wrong type.
                    var featureView = values[0] as FeatureParametresView; // Контрол, в котором будет использоваться ViewModel
                    if (featureView == null)
                    {
                        return null;
                    }

                    var featureViewModel = featureView.DataContext as FeatureParametersViewModel; // ViewModel
                    if (featureViewModel == null)
                    {
                        return null;
                    }

                    // The view model is refreshed from the item only when the flag is true;
                    // otherwise the view model is returned as it is.
                    if (enableUnselect)
                    {
                        featureViewModel.UpdateViewModel(treeItem as FeatureTreeItem);
                    }

                    return featureViewModel;

                //Если выбрали компонента
                case TreeItemType.Component:
                    var componentView = values[0] as ComponentParametersViewControl; // Контрол, в котором будет использоваться ViewModel
                    if (componentView == null)
                    {
                        return null;
                    }

                    var componentViewModel = componentView.DataContext as ComponentParametersViewModel; // ViewModel
                    if (componentViewModel == null)
                    {
                        return null;
                    }

                    if (enableUnselect)
                    {
                        componentViewModel.UpdateViewModel(treeItem as ComponentTreeItem);
                    }

                    return componentViewModel;

                //Если выбрали SubComponent
                case TreeItemType.SubComponent:
                    {
                        var grid = values[0] as Grid; // Контрол, в котором будет использоваться ViewModel
                        if (grid == null)
                        {
                            return null;
                        }

                        // The tree refresh is posted to the dispatcher rather than run now, so it
                        // does not run while this binding is still converting.
                        if (enableUnselect)
                        {
                            // Обновляем выбранный элемент в дереве FeatureComponent
                            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                            {
                                GeneralConfig.MainWindowViewModel.CurrentView.FeatureComponentTabViewModel.UpdateSelectedItemInFeatureComponentTree();
                                
                                return;
                            }));

                            // Если возвращаем null - у DataContext текущая view (FilesTabViewModel) - DataContext не изменитися, 
                            // и остается тем же, что и был на Grid (FilesTabViewModel или FeatureComponentTabViewModel), потому получим null в Source элемента Grid
                            // Поэтому либо необходимо указать here явно: FeatureComponentTabViewModel to FeatureComponentTabViewModel либо возвращать какой-то объект

                            return new object();
                        }

                        // A non-null result is needed even without the flag, for the reason given
                        // above.
                        return new object();
                    }

                default:
                    // Any other item type clears the target.
                    return null;
            }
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
