/*
 * Maps a tab item's view model to the path of a 16x16 icon for WPF bindings by switching on the
 * tab type that its view model reports. The result is a relative resource path string in the
 * MsiEditor assembly, not a loaded image, and the mapping works one way only.
 */
using Tordadex.MsiEditor.Wpf.ViewModels.Tabs;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Tordadex.MsiEditor.Wpf.UI.Tabs
{
	/// <summary>
	/// Converter that returns image source based on MainTabItemType property of item's view model
	/// </summary>
	public class PackageDesignerImageConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The value is read as IMainTabItemViewModel, and the returned tab type alone picks
			// the path, so the binding parameter and culture are ignored.
			switch ((value as IMainTabItemViewModel).GetTabItemType())
			{
				case MainTabItemType.FilesAdd:
					return "/MsiEditor;component/UI/Images/File16x16.png";
				case MainTabItemType.MediaDiskId:
					return "/MsiEditor;component/UI/Images/Media_16x16.png";
				case MainTabItemType.Shortcuts:
					return "/MsiEditor;component/UI/Images/Shortcuts_16x16.png";
				case MainTabItemType.Registry:
					return "/MsiEditor;component/UI/Images/RegistryValue.png";
				case MainTabItemType.Action:
					return "/MsiEditor;component/UI/Images/Custom_action_16x16.png";
				case MainTabItemType.Drivers:
					return "/MsiEditor;component/UI/Images/Drivers 16 x 16.png"; 
				case MainTabItemType.Services:
					return "/MsiEditor;component/UI/Images/ComponentTreeList_16x16.png";
				case MainTabItemType.Property:
					return "/MsiEditor;component/UI/Images/Properties16 x 16.png";
				case MainTabItemType.SummaryInfo:
					return "/MsiEditor;component/UI/Images/SummaryInfo16x16.png";
				case MainTabItemType.Upgrade:
					return "/MsiEditor;component/UI/Images/Upgrades2 16x16.png";
				case MainTabItemType.AppEventMapping:
					return "/MsiEditor;component/UI/Images/arp_appearance_16-16.png";
				// Tab types without an entry get null, which leaves the bound image empty.
				default:
					return null;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
