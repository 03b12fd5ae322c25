/*
 * Loads the detected COM step's XAML and, on each Loaded event, activates its data context if it
 * implements IActivateable.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.ImportFilesSteps
{
	/// <summary>
	/// Interaction logic for DetectedComStepView.xaml
	/// </summary>
	public partial class DetectedComStepView : System.Windows.Controls.UserControl
	{
		public DetectedComStepView()
		{
			this.InitializeComponent();
			this.Loaded += (s, e) =>
			{
				// Deferring to Loaded lets the data context be assigned first. Any other context
				// type is ignored.
				var activatableModel = this.DataContext as ViewModels.Core.IActivateable;
				if (activatableModel != null)
				{
					activatableModel.Activate();
				}
			};
		}
	}
}
