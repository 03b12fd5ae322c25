/*
 * Multi-binding converter that builds a UrlShortcutDetailsViewModel from an Msi at index 0 and a
 * ShortcutListItemViewModel at index 1. It yields null when either value has the wrong type or the
 * item's MapItem is not an IniFileMapItem.
 */
namespace Tordadex.MsiEditor.Wpf.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    using Tordadex.MsiEditor.MsiDataModel;
    using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
    using Tordadex.MsiEditor.Wpf.ViewModels;
    using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.ShortcutTab;

    public class MvcUrlShortcutItem : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Fewer than two bound values throws; values beyond index 1 are ignored.
            if (values.Length < 2)
            {
                throw new Exception("Converter binding should contain Msi with index [0] and ShortcutListItemViewModel with index [1].");
            }

            var msi = values[0] as Msi;
            var shortcutListItem = values[1] as ShortcutListItemViewModel;
            UrlShortcutDetailsViewModel result = null;

            if (msi == null || shortcutListItem == null)
            {
                return null;
            }

            // Any other map item type leaves result null.
            var mapItem = shortcutListItem.MapItem as IniFileMapItem;
            if (mapItem != null)
            {
                result = new UrlShortcutDetailsViewModel(mapItem, msi);
            }

            return result;
        }

        /// <summary>
        /// Conversion is one-way only, since ConvertBack always throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
