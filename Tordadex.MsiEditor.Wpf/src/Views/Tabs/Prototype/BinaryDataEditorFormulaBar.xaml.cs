/*
 * Formula-bar version of the binary cell editor: it shows the selected cell's MsiBinary text and
 * offers the same load-from-file and save-to-file actions through WinForms dialogs.
 * OnDataContextChanged must first bind an IBinaryCellViewModel, which supplies the value, the
 * column validator and the file operations. Each completed load or save publishes a payload-free
 * CellValueChangedEvent so other views can refresh.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using DevExpress.Xpf.Editors;
using DevExpress.XtraEditors.DXErrorProvider;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.MsiDataModel.Helpers;
using Tordadex.MsiEditor.Wpf.Helpers.Validators;
using Tordadex.MsiEditor.Wpf.Models.Events;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels;
using Cursors = System.Windows.Input.Cursors;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    /// <summary>
    /// Interaction logic for BinaryDataEditorFormulaBar.xaml
    /// </summary>
    public partial class BinaryDataEditorFormulaBar : GridCellControl
    {
        /// <summary>
        /// Holds the bound binary cell view model, or null when the data context is of another
        /// type.
        /// </summary>
        private IBinaryCellViewModel viewModel;

        public BinaryDataEditorFormulaBar()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Unlike the grid editor, a missing view model also counts as valid here. A null e.Value
        /// leaves e.IsValid untouched, and the validator always inspects viewModel.Value rather
        /// than the edited value.
        /// </summary>
        protected override void ValidateData(object sender, ValidationEventArgs e)
        {
            if (Validator == null || viewModel == null)
            {
                e.IsValid = true;
                return;
            }

            if (e.Value != null)
            {
                bool res = Validator.CheckIsValid(viewModel.Value);
                e.IsValid = res;

                if (!res)
                {
                    e.ErrorType = ErrorType.Critical;
                    e.ErrorContent = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ValidationError");
                }
            }
        }

        private void LoadBinaryButtonClick(object sender, RoutedEventArgs e)
        {
            if (viewModel == null) return;

            string binaryPath = null;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                // DereferenceLinks keeps its default here, so picking a shortcut loads the file it
                // points to.
                dialog.ShowDialog();
                if (string.IsNullOrEmpty(dialog.FileName)) return;

                binaryPath = dialog.FileName;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            // The callback restores the normal cursor and re-renders the text once the view model
            // has stored the new binary.
            viewModel.UpdateBinaryInMsi(binaryPath, t =>
            {
                PathTextBlock.Text = (MsiBinary)viewModel.Value == null
                    ? string.Empty
                    : ((MsiBinary)viewModel.Value).ToString();
                Mouse.OverrideCursor = null;
            });

            // Published immediately after starting the update, before the callback may have run.
            CoreHelper.EventAggregator.GetEvent<CellValueChangedEvent>().Publish(null);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // Any non-binary context leaves the earlier CellViewModel, displayed text and
            // validator in place.
            viewModel = DataContext as IBinaryCellViewModel;

            if (viewModel == null) return;
            CellViewModel = viewModel;

            MsiBinary value = viewModel.Value as MsiBinary;
            PathTextBlock.Text = value == null ? string.Empty : value.ToString();

            // Chosen from ColumnInfo so that validation matches the current column's type and
            // nullability rules.
            Validator = MsiValueValidator.GetValidator(viewModel.ColumnInfo);
        }

        private void SaveBinaryButtonClick(object sender, RoutedEventArgs e)
        {
            if (viewModel == null) return;

            string binaryPath = null;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.ShowDialog();

                if (string.IsNullOrEmpty(dialog.FileName)) return;

                binaryPath = dialog.FileName;
            }

            // The view model writes the current binary to the chosen path; the event is raised
            // even though the cell value is unchanged.
            viewModel.SaveBinaryToFile(binaryPath);

            CoreHelper.EventAggregator.GetEvent<CellValueChangedEvent>().Publish(null);
        }
    }
}
