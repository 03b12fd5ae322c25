/*
 * Maps a feature or component tree list item to the path of its 16x16 icon, choosing by the item's
 * concrete type and, for components, by HasNotDeletedChildren; converting back is not supported.
 */
using System;
using System.Windows.Data;
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs.PackageDesigner.FeaturesComponentsTab;

namespace Tordadex.MsiEditor.Wpf.UI.PackageDesignerTabs.FeaturesComponentsTab
{
    public class FeatureComponenetsTabTreeListImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is IFeaturesComponentsTreeListItem)
            {
                if (value is FeatureTreeListItem)
                {
                    return "/UI/Images/FeatureIcon_16x16.png";
                }
                if (value is ComponentTreeListItem)
                {
                    var component = (ComponentTreeListItem)value;
                    // When HasNotDeletedChildren is false, the empty-component icon is returned
                    // instead.
                    if (component.HasNotDeletedChildren)
                    {
                        return "/UI/Images/ComponentTreeList_16x16.png";
                    }
                    return "/UI/Images/ComponentTreeListEmpty_16x16.png";
                }
                // Any other implementation of the interface, neither feature nor component, gets
                // the resources icon.
                return "/UI/Images/ComponentResources_16x16.png";
            }
            // Values outside the interface, including null, throw instead of getting a fallback
            // image.
            throw new NotSupportedException();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
