/*
 * Loads the VB resources step's XAML and, whenever the control raises Loaded, activates its data
 * context if that context implements IActivateable.
 */
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using Tordadex.MsiEditor.Wpf.ViewModels.Wizard.CustomActions;
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.CustomActionsSteps
{
	/// <summary>
	/// Interaction logic for ResourcesVBStepView.xaml
	/// </summary>
	[ViewModelDataTemplate(typeof(ResourcesVBStep))]
	public partial class ResourcesVBStepView : System.Windows.Controls.UserControl
	{
		public ResourcesVBStepView()
		{
			this.InitializeComponent();
			// Waiting for Loaded lets the data context be assigned first. A context that does not
			// implement IActivateable is left untouched. Repeated Loaded events repeat Activate.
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
