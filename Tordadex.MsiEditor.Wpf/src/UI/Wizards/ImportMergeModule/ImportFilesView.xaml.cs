/*
 * Loads the merge module file import view and, on each Loaded event, activates its data context
 * when it implements IActivateable.
 */
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.UI.Wizards.ImportMergeModule
{
	/// <summary>
	/// Interaction logic for SelectFilesView.xaml
	/// </summary>
	public partial class ImportFilesView : UserControl
	{
		public ImportFilesView()
		{
			this.InitializeComponent();

			// Deferring to Loaded lets the data context be assigned first. Any other context type
			// is ignored.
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
