/*
 * Loads the resources folder step's XAML and, on each Loaded event, calls Activate on its data
 * context when that context implements IActivateable.
 */
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using Tordadex.MsiEditor.Wpf.ViewModels.Wizard.CustomActions;
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.CustomActionsSteps
{
	/// <summary>
	/// Interaction logic for ResourcesFolderStepView.xaml
	/// </summary>
	[ViewModelDataTemplate(typeof(ResourcesFolderStep))]
	public partial class ResourcesFolderStepView : System.Windows.Controls.UserControl
	{
		public ResourcesFolderStepView()
		{
			this.InitializeComponent();
			// Activation runs on Loaded and not in the constructor because DataContext is normally
			// set after construction. Loaded can fire again on re-entry to the visual tree.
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
