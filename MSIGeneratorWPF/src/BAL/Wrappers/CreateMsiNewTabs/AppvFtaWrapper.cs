/*
 * Lists the App-V applications held in the diff model and lets the user add one.
 * RefreshApplicationsList rebuilds the view from diff.AppVGenerator.Applications each time,
 * wrapping each eligible ApplicationModel in a new AppvApplication, so wrappers are not kept
 * across refreshes. CreateApplication adds an application through ApplicationModelHelper, then
 * refreshes the list and reselects the new entry by its path.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using core = VALVINEX.Common.Logging;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.AppV;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab;
using VALVINEX.Common.UI.Core;
using System.Windows.Input;
using MSIGeneratorWPF.Collections;

#endregion Usings

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    public class AppvFtaWrapper : ViewModelBase
    {
        private DiffFile diff;

        public AppvFtaWrapper(DiffFile diff)
        {
            this.diff = diff;
            ApplicationsList = new DispatchedObservableCollection<AppvApplication>();
            RefreshApplicationsList();
        }

        public void RefreshApplicationsList()
        {
            ApplicationsList.Clear();
            // Copies the model's collection so that sorting orders only this view, not
            // diff.AppVGenerator.Applications. String.Compare is culture-aware and case-sensitive,
            // and null names sort first.
            var list = new List<ApplicationModel>(diff.AppVGenerator.Applications);
            list.Sort((x,y) => String.Compare(x.Name, y.Name));
            // Applications linked with a protocol are left out of this list.
            foreach (var application in list)
                if (!application.IsLinkedWithProtocol) ApplicationsList.Add(new AppvApplication(diff, application));

            // With an empty list, SelectedApplication keeps its previous value.
            if (ApplicationsList.Count > 0)
                SelectedApplication = ApplicationsList[0];
        }
        
        private AppvApplication selectedApplication;

        public AppvApplication SelectedApplication
        {
            get
            {
                return selectedApplication;
            }
            set
            {
                selectedApplication = value;
                OnPropertyChanged(() => SelectedApplication);
            }
        }

        public DispatchedObservableCollection<AppvApplication> ApplicationsList { get; set; }

        private ICommand newApplicationCommand;
        public ICommand NewApplicationCommand => 
            newApplicationCommand ?? (newApplicationCommand = new BaseCommand(CreateApplication));

        private void CreateApplication(object args)
        {
            SelectFileForAppvWrapper selectFileForAppvWrapper = new SelectFileForAppvWrapper();

            if (selectFileForAppvWrapper.TrySelectFile(out TFile file, diff))
            {
                core.Logger.Log(core.LogLevel.Info, "[UserAction] App-V FTA adding application " + file.FullPath);
                // The refresh rebuilds every wrapper, so the new entry is found again by path,
                // ignoring case. If nothing matches, for example because the added application is
                // protocol-linked, the selection becomes null.
                ApplicationModelHelper.AddApplicationByPath(file.FullPath, diff, true);
                RefreshApplicationsList();
                SelectedApplication = ApplicationsList.FirstOrDefault(
                    application => string.Equals(application.Path, 
                                                            file.FullPath,  
                                                            StringComparison.OrdinalIgnoreCase));
                // Marks the diff as having unsaved changes through a static flag.
                DiffFile.IsChanged = true;
            }
        }
    }
}
