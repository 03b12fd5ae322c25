/*
 * Loads the sequence step's XAML and, on each Loaded event, calls Activate on the data context
 * when it implements IActivateable.
 */
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using Tordadex.MsiEditor.Wpf.ViewModels.Wizard.CustomActions;
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.CustomActionsSteps
{
	/// <summary>
	/// Interaction logic for SequenceStepView.xaml
	/// </summary>
	[ViewModelDataTemplate(typeof(SequenceStep))]
	public partial class SequenceStepView : System.Windows.Controls.UserControl
	{
		public SequenceStepView()
		{
			this.InitializeComponent();
			// Deferring to Loaded gives the data context time to be set. Without IActivateable
			// nothing happens, and a re-added control activates again.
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
