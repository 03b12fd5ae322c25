using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.AppV;
using BusinessLayer.DiffModel.AppX;
using System.Windows.Data;
using System.Linq;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using ZetaLongPaths;
using VALVINEX.Common.UI.Core;

namespace MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab
{
    /// <summary>
    /// Management of appx application in wizard tab
    /// </summary>
    public class AppxApplicationManageWrapper : VALVINEX.Common.UI.Core.ViewModelBase
    {
        /// <summary>
        /// The m diff
        /// </summary>
        private readonly DiffFile _diff;

        /// <summary>
        /// The applications
        /// </summary>
        private readonly List<AppxApplicationWrapper> applications;

        /// <summary>
        /// Initializes a new instance of the <see cref="AppxApplicationManageWrapper"/> class.
        /// </summary>
        /// <param name="diff">The differential.</param>
        /// <exception cref="ArgumentNullException">diff</exception>
        public AppxApplicationManageWrapper(DiffFile diff)
        {
            if (diff == null)
            {
                throw new ArgumentNullException("diff");
            }
            _diff = diff;
            applications = new List<AppxApplicationWrapper>();
        }

        /// <summary>
        /// The applications view
        /// </summary>
        private CollectionView _applicationsView;

        /// <summary>
        /// Gets the applications.
        /// </summary>
        /// <value>
        /// The applications.
        /// </value>
        public CollectionView Applications
        {
            get
            {
                // The view is built once, on first read, from the package model. After that, the
                // wrapper list and the model list are kept in step by hand in the add and delete
                // commands.
                if (_applicationsView == null)
                {
                    // Refresh data
                    foreach (AppxApplication app in _diff.AppXProperties.Applications)
                    {
                        AppxApplicationWrapper appw = new AppxApplicationWrapper(app, _diff);
                        applications.Add(appw);
                    }

                    _applicationsView = CollectionViewSource.GetDefaultView(applications) as CollectionView;
                    _applicationsView.SortDescriptions.Clear();
                    // The sort refers to the wrapper property by its name as a string, so it must
                    // match that property's spelling exactly, as written here.
                    _applicationsView.SortDescriptions.Add(new SortDescription("ApplicaitonDisplayName", ListSortDirection.Ascending));
                    _applicationsView.MoveCurrentToFirst();
                    // The backing List raises no change notifications, so Refresh is needed after
                    // every change to the list for the view to re-sort and show it.
                    _applicationsView.Refresh();
                    OnPropertyChanged(() => Applications);
                }
                return _applicationsView;
            }
        }

        /// <summary>
        /// The add application command
        /// </summary>
        private ICommand addApplicationCommand;

        /// <summary>
        /// Gets the add application command.
        /// </summary>
        /// <value>
        /// The add application command.
        /// </value>
        public ICommand AddApplicationCommand
        {
            get
            {
                return addApplicationCommand ?? (addApplicationCommand = new BaseCommand(AddApplication));
            }
        }

        /// <summary>
        /// Adds the new application
        /// </summary>
        /// <param name="args">The object.</param>
        private void AddApplication(object args)
        {
            SelectFileForAppxWrapper selectFile = new SelectFileForAppxWrapper();
            TFile file;
            if (selectFile.TrySelectFile(out file, _diff))
            {
                string appname = ZlpPathHelper.GetFileNameWithoutExtension(file.FullPath);
                // The ids already in use are passed in so the new id can be chosen against them.
                // The file name without its extension becomes the id base, the display name and
                // the description. For example, tool.exe gives "tool".
                AppxApplication model = new AppxApplication(ApplicationModelHelper.CreateAppId(appname, applications.Select(a => a.ApplicationId).ToList()));
                model.InitAppLogos(_diff, file.SourcePathExpanded, _diff.AppXProperties.AssetsFolder);
                // The model is added to the package before the wrapper is made, so the wrapper and
                // the package list both refer to the same object.
                _diff.AppXProperties.Applications.Add(model);
                AppxApplicationWrapper app = new AppxApplicationWrapper(model, _diff);
                app.ApplicaitonDisplayName = appname;
                app.ApplicationDescription = appname;
                app.FullPath = file.FullPath;
                applications.Add(app);
                // The view is refreshed before selecting, so the new item is already in its sorted
                // place when it becomes current.
                _applicationsView.Refresh();
                _applicationsView.MoveCurrentTo(app);
                // The package-level logo is set up only after the new application is in the
                // package list, and the application's logos are cleaned up after that.
                _diff.AppXProperties.InitLogo(_diff);
                model.CleanupLogo(_diff);
            }
        }

        /// <summary>
        /// The delete application command
        /// </summary>
        private ICommand deleteApplicationCommand;

        /// <summary>
        /// Gets the delete application command.
        /// </summary>
        /// <value>
        /// The delete application command.
        /// </value>
        public ICommand DeleteApplicationCommand
        {
            get
            {
                return deleteApplicationCommand ?? (deleteApplicationCommand = new BaseCommand(DeleteApplication));
            }
        }

        /// <summary>
        /// Deletes the application.
        /// </summary>
        /// <param name="args">The object.</param>
        private void DeleteApplication(object args)
        {
            AppxApplicationWrapper item = _applicationsView.CurrentItem as AppxApplicationWrapper;
            if (item != null)
            {
                // Deleting marks the document as changed. Adding here does not.
                DiffFile.IsChanged = true;
                // The item is removed from both lists so the view and the package stay in step.
                applications.Remove(item);
                _diff.AppXProperties.Applications.Remove(item.AppModel);
                // Selection moves to the first remaining item. If the list is empty, nothing is
                // current.
                _applicationsView.MoveCurrentToFirst();
                _applicationsView.Refresh();
            }
        }
    }
}
