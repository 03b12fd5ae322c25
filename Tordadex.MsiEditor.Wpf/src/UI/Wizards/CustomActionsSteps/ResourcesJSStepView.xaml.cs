/*
 * Loads the JavaScript resources step's XAML and, whenever the control raises Loaded, activates
 * its data context if that context implements IActivateable.
 */
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using Tordadex.MsiEditor.Wpf.ViewModels.Wizard.CustomActions;
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.CustomActionsSteps
{
	/// <summary>
	/// Interaction logic for ResourcesJSStepView.xaml
	/// </summary>
	[ViewModelDataTemplate(typeof(ResourcesJSStep))]
	public partial class ResourcesJSStepView : System.Windows.Controls.UserControl
	{
		public ResourcesJSStepView()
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
