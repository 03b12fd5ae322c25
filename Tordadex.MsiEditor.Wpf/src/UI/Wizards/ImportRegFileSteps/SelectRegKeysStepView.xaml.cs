/*
 * Loads the registry key selection step's XAML and, on every Loaded event, calls Activate on the
 * data context if it implements IActivateable.
 */
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.ImportRegFileSteps
{
	/// <summary>
	/// Interaction logic for SelectRegKeysStepView.xaml
	/// </summary>
	public partial class SelectRegKeysStepView : System.Windows.Controls.UserControl
	{
		public SelectRegKeysStepView()
		{
			this.InitializeComponent();
			// Deferring to Loaded lets the data context be assigned first. Other context types are
			// ignored, and re-adding the control activates again.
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
