/*
 * Loads the registry import settings XAML and, each time Loaded fires, calls Activate on the data
 * context when it implements IActivateable.
 */
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.ImportRegFileSteps
{
    /// <summary>
    /// Interaction logic for ImportSettingsView.xaml
    /// </summary>
    public partial class ImportSettingsView : UserControl
	{
		public ImportSettingsView()
		{
			this.InitializeComponent();
			// Deferring to Loaded lets the data context be assigned first. A context without
			// IActivateable is skipped.
			this.Loaded += (s, e) =>
			{
				var activatableModel = this.DataContext as IActivateable;
				if (activatableModel != null)
				{
					activatableModel.Activate();
				}
			};
		}
	}
}
