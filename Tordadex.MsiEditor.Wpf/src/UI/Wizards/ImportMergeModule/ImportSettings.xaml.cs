/*
 * Loads the merge module import settings XAML and activates its data context on each Loaded event
 * if it implements IActivateable.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.ImportMergeModule
{
	/// <summary>
	/// Interaction logic for ImportSettingsView.xaml
	/// </summary>
	public partial class ImportSettings : UserControl
	{
		public ImportSettings()
		{
			this.InitializeComponent();
			// Deferring to Loaded lets the data context be assigned first. A context without
			// IActivateable is skipped.
			this.Loaded += (s, e) => 
			{
				var activatableModel = this.DataContext as ViewModels.Core.IActivateable;
				if(activatableModel !=  null)
				{
					activatableModel.Activate();
				}
			};
		}
	}
}
