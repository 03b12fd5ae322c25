/*
 * Cell editor for a binary column in the tables grid. It shows the stored MsiBinary's text in
 * PathTextBlock, lets the user replace the stream with a file picked in an open dialog or write it
 * out through a save dialog, and checks the value against the column's rules. The data context
 * must be an IBinaryCellViewModel: OnDataContextChanged caches it and picks the validator, and
 * both button handlers return early until that has happened. After a load or a save, a
 * CellValueChangedEvent with a null payload is published on the shared event aggregator.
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
using CheckBox = System.Windows.Controls.CheckBox;
using UserControl = System.Windows.Controls.UserControl;
using Cursors = System.Windows.Input.Cursors;

// ReSharper disable once CheckNamespace
namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    /// <summary>
    /// Interaction logic for BinaryDataEditor.xaml
    /// </summary>
    public partial class BinaryDataEditor : GridCellControl
    {
        /// <summary>
        /// Set only from the data context. It is null when the context is not a binary cell view
        /// model, which makes both buttons do nothing.
        /// </summary>
        private IBinaryCellViewModel viewModel;

        public BinaryDataEditor()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// With no validator, every value passes. Otherwise the check runs on the view model's
        /// stored Value, not on e.Value, which only decides whether to check. When e.Value or the
        /// view model is null, e.IsValid keeps whatever the caller set.
        /// </summary>
        protected override void ValidateData(object sender, ValidationEventArgs e)
        {
            if (Validator == null)
            {
                e.IsValid = true;
                return;
            }

            if (e.Value != null && viewModel != null)
            {
                bool res = Validator.CheckIsValid(viewModel.Value);
                e.IsValid = res;

                if (!res)
                {
                    // A failure is marked critical and gets the translated "ValidationError"
                    // resource text.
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
                // A picked shortcut is kept as the selected file itself instead of being resolved
                // to its target, so the shortcut's own bytes are what gets stored.
                dialog.DereferenceLinks = false;
                
                dialog.ShowDialog();
                // A cancelled dialog leaves FileName empty, so nothing is loaded and no event is
                // published.
                if (string.IsNullOrEmpty(dialog.FileName)) return;

                binaryPath = dialog.FileName;
            }

            // The wait cursor stays until the view model invokes the callback, which refreshes the
            // shown text from the new value and clears the override.
            Mouse.OverrideCursor = Cursors.Wait;
            viewModel.UpdateBinaryInMsi(binaryPath, t =>
            {
                PathTextBlock.Text = (MsiBinary)viewModel.Value == null
                    ? string.Empty
                    : ((MsiBinary)viewModel.Value).ToString();
                Mouse.OverrideCursor = null;
            });

            // Raised as soon as UpdateBinaryInMsi returns; listeners get no payload.
            CoreHelper.EventAggregator.GetEvent<CellValueChangedEvent>().Publish(null);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // The as-cast leaves viewModel null for any other context, and the early return then
            // keeps the previous CellViewModel, text and Validator.
            viewModel = DataContext as IBinaryCellViewModel;
            
            if (viewModel == null) return;
            CellViewModel = viewModel;
            
            MsiBinary value = viewModel.Value as MsiBinary;
            PathTextBlock.Text = value == null ? string.Empty : value.ToString();

            // The validator comes from the column's metadata each time the context changes, so a
            // reused control follows its new column.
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

            // A save does not change the cell, but it still publishes the same change event as a
            // load.
            viewModel.SaveBinaryToFile(binaryPath);

            CoreHelper.EventAggregator.GetEvent<CellValueChangedEvent>().Publish(null);
        }
    }
}
