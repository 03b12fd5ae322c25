/*
 * Only loads the sources step XAML. The class is tagged with ViewModelDataTemplate for SourcesStep
 * and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using Tordadex.MsiEditor.Wpf.ViewModels.Wizard.Drivers;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.Drivers
{
	[ViewModelDataTemplate(typeof(SourcesStep))]
	public partial class SourcesStepView : System.Windows.Controls.UserControl
	{
		public SourcesStepView()
		{
			this.InitializeComponent();
		}
	}
}
