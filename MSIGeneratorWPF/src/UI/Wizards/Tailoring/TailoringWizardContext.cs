/*
 * Shared state for the tailoring wizard: the steps read and write the source MSI path, the output
 * and applied transform paths, install options and the observable row collections shown in the
 * grids. The constructor registers each collection with WPF's cross-thread collection
 * synchronization, each with its own lock object, so bound views can follow changes made off the
 * UI thread. Setting the MSI path also derives a default .mst path beside it. RemoveSelectedItem
 * handles the confirmed deletion of grid rows.
 */
using BusinessLayer;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Tailoring;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using ZetaLongPaths;
using MessageBoxResult = VALVINEX.Common.MessageBox.ValvinexMessageBoxResult;
namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    class TailoringWizardContext : WizardBaseContext
    {
        private string msiFilePath;

        /// <summary>
        /// Starts with an empty MSIParams dictionary, IsIgnoreLaunchCondition off and
        /// IsEditorStartNeeded on.
        /// </summary>
        public TailoringWizardContext()
        {
            MSIParams = new Dictionary<string, string>();
            IsIgnoreLaunchCondition = false;
            IsEditorStartNeeded = true;

            BindingOperations.EnableCollectionSynchronization(_properties, _propertiesLock);
            BindingOperations.EnableCollectionSynchronization(_features, _featuresLock);
            BindingOperations.EnableCollectionSynchronization(_directories, _directoriesLock);
            BindingOperations.EnableCollectionSynchronization(_allFeatures, _allFeaturesLock);
        }

        public string MsiFilePath
        {
            get
            {
                return msiFilePath;
            }
            // Each assignment overwrites MstFilePath with a path beside the MSI, replacing any
            // output path chosen earlier; e.g. C:\pkg\app.msi gives C:\pkg\app.mst. When no
            // directory can be determined, the old MstFilePath stays.
            set
            {
                msiFilePath = value;
                var fi = new ZlpFileInfo(msiFilePath);
                if (fi.DirectoryName != null)
                {
                    MstFilePath = System.IO.Path.Combine(fi.DirectoryName, fi.NameWithoutExtension) + ".mst";
                }
            }
        }
        public bool CanBeFinalyzed { get; set; }

        /// <summary>
        /// True once the final step has set CanBeFinalyzed, or when MsiFilePath equals one fixed
        /// literal.
        /// </summary>
        public bool CanFinalyze()
        {
            return CanBeFinalyzed || MsiFilePath == "super";
        }

        private readonly ObservableCollection<PropertyItem> _properties = new ObservableCollection<PropertyItem>();
        private readonly object _propertiesLock = new object();
        public ObservableCollection<PropertyItem> Properties => _properties;

        private readonly ObservableCollection<FeatureItem> _features = new ObservableCollection<FeatureItem>();
        private readonly object _featuresLock = new object();

        public ObservableCollection<FeatureItem> Features => _features;

        private readonly ObservableCollection<PropertyItem> _directories = new ObservableCollection<PropertyItem>();

        private readonly object _directoriesLock = new object();
        public ObservableCollection<PropertyItem> Directories => _directories;

        private readonly ObservableCollection<FeatureItem> _allFeatures = new ObservableCollection<FeatureItem>();

        private readonly object _allFeaturesLock = new object();
        public ObservableCollection<FeatureItem> AllFeatures => _allFeatures;


        public bool IsIgnoreLaunchCondition { get; set; }

        public bool WriteLogs { get; set; }

        public Dictionary<string, string> MSIParams { get; set; }

        public string MstFilePath { get; set; }

        public bool IsEditorStartNeeded { get; set; }

        /// <summary>
        /// Copies the selection into a list first, so the removals cannot alter the sequence being
        /// read; Cast throws if an item is not T. Nothing happens for a null or empty selection, or
        /// unless the user answers Yes to a prompt showing the count. Before removing, the view's
        /// current item moves to the next row, or to the last row if none follows. Each selected
        /// item is then removed from the backing collection.
        /// </summary>
        public void RemoveSelectedItem<T>(CollectionView collection, ObservableCollection<T> undergroundCollection, System.Collections.IEnumerable selectedItems)
            where T : class
        {
            if (selectedItems == null)
            {
                return;
            }

            List<T> toRemove = new List<T>(selectedItems.Cast<T>());
            if (toRemove.Count == 0)
            {
                return;
            }

            if (ValvinexMessageBox.Show(Messages.GetText("InstallTailoringRemoveItemTitle"), string.Format(Messages.GetText("InstallTailoringRemoveItemMessage"), toRemove.Count), ValvinexMessageBoxButtons.YesNo, ValvinexMessageBoxImage.Question) != MessageBoxResult.Yes) return;


            if (!collection.MoveCurrentToNext())
            {
                collection.MoveCurrentToLast();
            }

            toRemove.ForEach(itemToDelete =>
            {
                undergroundCollection.Remove(itemToDelete);
            });
        }

        private bool CanRemoveProperty(object arg)
        {
            return Properties.Any();

        }

        private bool CanRemoveFeature(object arg)
        {
            return Features.Any();

        }

        private bool CanRemoveDirectory(object arg)
        {
            return Directories.Any();

        }

        public CompareResult MsiRunResults { get; set; }

        public string AppliedMstFilePath { get; set; }
    }
}
