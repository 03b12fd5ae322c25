/*
 * Wizard step that shows the properties, features and directories captured in the shared tailoring
 * context and lets the user add or remove entries before moving on. Activate must run before the
 * lists are shown: it takes WPF's default collection view of each context collection, selects the
 * first row and raises change notifications so the grids bind to the new views. Each add command
 * opens a modal dialog whose view model writes straight into the context collection and then moves
 * the matching view's current item to the new entry. Each remove command logs the selected entries
 * and hands the view, the collection and the selection to the context. The step refuses to advance
 * while all three lists are empty.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using VALVINEX.Common.UI.Core;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using MSIGeneratorWPF.UI.Wizards.TailoringViews;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    internal class CapturedChangesStep : GeneratorWizardStepViewModelBase, IActivateable
    {
        /// <summary>
        /// Shared with the other tailoring steps: the emulation step fills its lists and this step
        /// edits them.
        /// </summary>
        private readonly TailoringWizardContext _context;

        /// <summary>
        /// Selection list supplied by the view. It is null until the view sets it, and while it is
        /// null the matching remove command is disabled.
        /// </summary>
        private IList _selectedProperties;
        /// <summary>
        /// Stays null until Activate runs, so Properties returns null before activation.
        /// </summary>
        private CollectionView _propertiesCollectionView;
        private BaseCommand _removePropertyCommand;

        private IList _selectedFeatures;
        private CollectionView _featuresCollectionView;
        private BaseCommand _removeFeatureCommand;

        private IList _selectedDirectories;
        private CollectionView _directoriesCollectionView;
        private BaseCommand _removeDirectoryCommand;

        public CapturedChangesStep(TailoringWizardContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            _context = context;
        }

        public override bool IsNextStepBlocked
        {
            get
            {
                // Any single non-empty list is enough to proceed; for example, zero properties and
                // one feature passes.
                if (Context.Properties.Count > 0 || Context.Features.Count > 0 || Context.Directories.Count > 0)
                {
                    return false;
                }
                // Each read of this getter while all three lists are empty shows the information
                // box before returning true.
                ValvinexMessageBox.Show(
                    Messages.GetText("INFORMATION"),
                    Messages.GetText("TailoringEmptyMstMessage"),
                    ValvinexMessageBoxImage.Information);
                return true;
            }
        }

        public void Activate()
        {
            // GetDefaultView returns the view WPF shares for this collection, so the grid and the
            // add-dialog callback work on the same current item.
            _propertiesCollectionView = (CollectionView)CollectionViewSource.GetDefaultView(_context.Properties);
            _propertiesCollectionView.MoveCurrentToFirst();
            // Raised by hand after the field is replaced, because the Properties getter only
            // returns the field and notifies nothing itself.
            OnPropertyChanged(() => Properties);

            _featuresCollectionView = (CollectionView)CollectionViewSource.GetDefaultView(_context.Features);
            _featuresCollectionView.MoveCurrentToFirst();
            OnPropertyChanged(() => Features);

            _directoriesCollectionView = (CollectionView)CollectionViewSource.GetDefaultView(_context.Directories);
            _directoriesCollectionView.MoveCurrentToFirst();
            OnPropertyChanged(() => Directories);
        }

        public TailoringWizardContext Context { get { return _context; } }
        public override string DisplayName { get { return Messages.GetText("TailoringWizardCapturedChangesStepTitle"); } }
        public override string StepHeader { get { return Messages.GetText("TailoringWizardCapturedChangesStepHeader"); } }


        #region Properties

        /// <summary>
        /// Represents selected properties in the data grids
        /// </summary>
        public IList SelectedProperties
        {
            get { return _selectedProperties; }
            set
            {
                _selectedProperties = value;
                OnPropertyChanged(() => SelectedProperties);
            }
        }

        public CollectionView Properties
        {
            get { return _propertiesCollectionView; }
        }

        #endregion
        #region Commands

        public ICommand RemovePropertyCommand
        {
            get
            {
                // Built once and cached. CanRemoveProperty enables it only for a non-null,
                // non-empty selection.
                return _removePropertyCommand ??
                       (_removePropertyCommand = new BaseCommand(parameter => RemoveProperty(parameter), CanRemoveProperty));
            }
        }
        private void RemoveProperty(object parameter)
        {
            // Each selected entry is logged before the removal, and the loop casts every selected
            // object to PropertyItem.
            foreach (PropertyItem property in SelectedProperties)
            {
                Logger.Log(LogLevel.Info, $"[UserAction] Removing property {property.Name} {property.NewValue}");
            }           
            // The removal itself is delegated to the context, together with the view and the
            // current selection.
            _context.RemoveSelectedItem(Properties, _context.Properties, SelectedProperties);
        }
        private bool CanRemoveProperty(object arg)
        {
            return SelectedProperties != null && SelectedProperties.Count > 0;
        }

        public ICommand AddProperty
        {
            // A new command object is built on every read, unlike the cached remove commands.
            get { return new BaseCommand(AddPropertyItem); }
        }

        private void AddPropertyItem(object item)
        {
            // The dialog's view model adds to _context.Properties directly, and its callback moves
            // this step's property view to the added item. Owner is the first active application
            // window, or null if none is active.
            var dialog = new AddNewPropertyWindow
            {
                DataContext = new AddNewPropertyViewModel(_context.Properties, newItem => _propertiesCollectionView.MoveCurrentTo(newItem)),
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
            };
            
            // Blocks until the dialog closes, and by then any added entry is already in the list.
            dialog.ShowDialog();
        }
        #endregion

        #region Features

        /// <summary>
        /// Represents selected features in the data grids
        /// </summary>
        public IList SelectedFeatures
        {
            get { return _selectedFeatures; }
            set
            {
                _selectedFeatures = value;
                OnPropertyChanged(() => SelectedFeatures);
            }
        }

        public CollectionView Features
        {
            get { return _featuresCollectionView; }
        }

        public ICommand RemoveFeatureCommand
        {
            get
            {
                return _removeFeatureCommand ??
                       (_removeFeatureCommand = new BaseCommand(parameter => RemoveFeature(parameter), CanRemoveFeature));
            }
        }
        private void RemoveFeature(object parameter)
        {
            foreach (FeatureItem feature in SelectedFeatures)
            {
                Logger.Log(LogLevel.Info, $"[UserAction] Removing feature {feature.Name} {feature.NewValue}");
            }
            _context.RemoveSelectedItem(Features, _context.Features, SelectedFeatures);
        }
        private bool CanRemoveFeature(object arg)
        {
            return SelectedFeatures != null && SelectedFeatures.Count > 0;
        }

        public ICommand AddFeature
        {
            get { return new BaseCommand(AddFeatureItem); }
        }

        private void AddFeatureItem(object item)
        {
            // The feature dialog also receives AllFeatures, the full feature list collected by the
            // emulation step, alongside the changed Features list and its title text.
            var dialog = new AddNewFeatureWindow
            {
                DataContext = new AddNewFeatureViewModel(
                    _context.AllFeatures,
                     _context.Features,
                     Messages.GetText("TailoringDialogAddNewFeatureTitle"),
                    newItem => _featuresCollectionView.MoveCurrentTo(newItem)
                    ),
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
            };

            dialog.ShowDialog();
        }

        #endregion

        #region Directories

        /// <summary>
        /// Represents selected directories in the data grids
        /// </summary>
        public IList SelectedDirectories
        {
            get { return _selectedDirectories; }
            set
            {
                _selectedDirectories = value;
                OnPropertyChanged(() => SelectedDirectories);
            }
        }

        public CollectionView Directories
        {
            get { return _directoriesCollectionView; }
        }

        public ICommand RemoveDirectoryCommand
        {
            get
            {
                return _removeDirectoryCommand ??
                       (_removeDirectoryCommand = new BaseCommand(parameter => RemoveDirectory(parameter), CanRemoveDirectory));
            }
        }
        private void RemoveDirectory(object parameter)
        {
            // Directories are held as PropertyItem entries, the same type the directory dialog
            // creates.
            foreach (PropertyItem directory in SelectedDirectories)
            {
                Logger.Log(LogLevel.Info, $"[UserAction] Removing directory {directory.Name} {directory.NewValue}");
            }
            _context.RemoveSelectedItem(Directories, _context.Directories, SelectedDirectories);
        }
        private bool CanRemoveDirectory(object arg)
        {
            return SelectedDirectories != null && SelectedDirectories.Count > 0;
        }

        public ICommand AddDirectory
        {
            get { return new BaseCommand(AddDirectoryItem); }
        }

        private void AddDirectoryItem(object item)
        {
            // Follows the same pattern as properties: the directory dialog validates name and
            // value, adds to _context.Directories and selects the new row in the directory view.
            var dialog = new AddNewDirectoryWindow
            {
                DataContext = new AddNewDirectoryViewModel(_context.Directories, newItem => _directoriesCollectionView.MoveCurrentTo(newItem)),
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
            };
            
            dialog.ShowDialog();
        }

        #endregion
    }
}
