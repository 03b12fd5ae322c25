/*
 * Wizard step that runs an emulated installation of the chosen MSI and turns its outcome into the
 * lists the next step shows. Activate empties the four context lists and starts
 * StartEmulatingAsync. That method runs TailoringHandler.ProceedTailoring on a worker thread with
 * the context's MSI path, parameters, launch-condition flag and applied transform path. User
 * cancellation, failed launch conditions or an exception send the wizard back a step. Otherwise
 * AnalyzeResultAsync derives the final install level, fills the context lists on a worker thread
 * and moves forward. While the work runs, the step is invalid and back and cancel are disabled.
 */
using System;
using System.Collections.Generic;
using BusinessLayer.Common.Messaging;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    using BusinessLayer.Tailoring;
    using VALVINEX.Common.UI.Core;
    using System.Threading.Tasks;
    using System.Windows.Input;

    internal class EmulateMsiInstalationStep : GeneratorWizardStepViewModelBase, IActivateable
    {
        private readonly TailoringWizardContext _context;
        private bool _isValid;
        private bool _isRuning;
        private string _stepName;

        public EmulateMsiInstalationStep(TailoringWizardContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            _context = context;
        }

        public TailoringWizardContext Context { get { return _context; } }
        public override string DisplayName { get { return Messages.GetText("TailoringWizardEmulationStepTitle"); } }
        public override string StepHeader { get { return Messages.GetText("TailoringWizardEmulationStepHeader"); } }

        public void Activate()
        {
            // Old results are cleared first, so a rerun does not append to the lists from the
            // previous run.
            _context.Properties.Clear();
            _context.Features.Clear();
            _context.Directories.Clear();
            _context.AllFeatures.Clear();
            SkipOnBack = () => true;
            // Not awaited, since the method is async void: Activate returns while the emulation
            // runs, and the outcome arrives through WantsNextStep or WantsPrevStep.
            StartEmulatingAsync(null);
        }

        public bool IsRuning
        {
            get { return _isRuning; }
            private set
            {
                _isRuning = value;
                OnPropertyChanged(() => IsRuning);
            }
        }

        private async void StartEmulatingAsync(object args)
        {
            StepName = Messages.GetText("Tailor_Step2Progress1");
            // Back and cancel are disabled before the long call so the user cannot leave the step
            // mid-run.
            SetBussyState();
            IsRuning = true;

            ProcessingResult result = null;
            
            try
            {
                // Logging is switched on for every run and stored in the context before being
                // passed to the handler.
                _context.WriteLogs = true;
                // Exceptions thrown on the worker thread surface at this await and are handled by
                // the catch below.
                result = await LaunchTailoringAsync(_context.MsiFilePath, _context.MSIParams, _context.IsIgnoreLaunchCondition, _context.WriteLogs, _context.AppliedMstFilePath);
            }
            catch(Exception e)
            {
                Logger.Log(LogLevel.Fatal, e, Messages.GetText("TailoringProcessError"));
                ValvinexMessageBox.Show(Messages.GetText("ERROR"), Messages.GetText("TailoringProcessError"), ValvinexMessageBoxImage.Error);
                ResetBusyState();
                WantsPrevStep();
                return;
            }

            StepName = Messages.GetText("Tailor_Step2Progress2");
            if (result == null)
            {
                // A null result ends the method with an exception instead of a message box.
                throw new InvalidOperationException();
            }

            if (result.Equals(ProcessingResult.CanceledByUserResult))
            {
                ValvinexMessageBox.Show(Messages.GetText("INFORMATION"), Messages.GetText("TailoringUserCancelActionMessage"), ValvinexMessageBoxImage.Information);
                ResetBusyState();
                WantsPrevStep();
                return;
            }

            // No message is shown for failed launch conditions; the step simply returns the wizard
            // to the previous step.
            if (result.Equals(ProcessingResult.LaunchConditionsNotPassedResult))
            {
                ResetBusyState();
                WantsPrevStep();
                return;
            }
            
            AnalyzeResultAsync(result);
        }

        private async void AnalyzeResultAsync(ProcessingResult result)
        {
            // Without a final install level the results cannot be analysed, so the wizard goes
            // back with an error.
            var finalLevel = TailoringHandler.GetFinalInstallLevel(result);
            if (finalLevel == null)
            {
                ValvinexMessageBox.Show(Messages.GetText("ERROR"), Messages.GetText("TailoringInstallLevelAbsenceMessage"), ValvinexMessageBoxImage.Error);
                ResetBusyState();
                WantsPrevStep();
                return;
            }

            try
            {
                // Analysis and list filling run off the UI thread, and MsiRunResults is stored
                // only after all four lists have been filled.
                await Task.Run(() =>
                {
                    var analyzeResult = TailoringHandler.AnalyzeInstallResults(result, finalLevel.Value);
                    TailoringResultHelper.GetPropertiesList(analyzeResult).ForEach(changedProperty => { _context.Properties.Add(changedProperty); });
                    TailoringResultHelper.GetDirectoriesList(analyzeResult).ForEach(changedDirectory => { _context.Directories.Add(changedDirectory); });
                    TailoringResultHelper.GetChangedFeaturesList(analyzeResult).ForEach(changedFeature => { _context.Features.Add(changedFeature); });
                    TailoringResultHelper.GetAllFeaturesList(result, finalLevel.Value)
                        .ForEach(feature => { _context.AllFeatures.Add(feature); });
                    _context.MsiRunResults = analyzeResult;
                });
                // Reached only when the whole worker block succeeded; any exception goes to the
                // catch and sends the wizard back instead.
                ResetBusyState();
                WantsNextStep();
            }
            catch(Exception e)
            {
                Logger.Log(LogLevel.Fatal, e, Messages.GetText("TailoringResultAnalyzingError"));
                ValvinexMessageBox.Show(Messages.GetText("ERROR"), Messages.GetText("TailoringResultAnalyzingError"), ValvinexMessageBoxImage.Error);
                ResetBusyState();
                WantsPrevStep();
            }
        }

        public override bool IsValid
        {
            get { return _isValid; }
        }

        private void SetBussyState()
        {
            // IsValid has no setter, so its change is raised here by hand for the bindings.
            _isValid = false;
            OnPropertyChanged(() => IsValid);
            CanGoBack = false;
            CanCancel = false;
        }
        private void ResetBusyState()
        {
            _isValid = true;
            OnPropertyChanged(() => IsValid);
            CanGoBack = true;
            CanCancel = true;
        }

        private static async Task<ProcessingResult> LaunchTailoringAsync(string msiPath, IEnumerable<KeyValuePair<string, string>> arguments, bool ignoreLaunchConditions, bool writeLogs, string mstPath)
        {
            // Wraps the synchronous handler call in Task.Run so the UI thread stays free during
            // the emulated install.
            return await Task.Run(() => TailoringHandler.ProceedTailoring(msiPath, arguments, ignoreLaunchConditions, writeLogs, mstPath));
        }

        #region Rerun

        private ICommand rerunCommand;

        public ICommand RerunCommand
        {
            get
            {
                return rerunCommand ?? (rerunCommand = new BaseCommand(RerunCommandExecute));
            }
        }

        private void RerunCommandExecute(object parameter)
        {
            // A rerun is the same as a fresh activation: the lists are cleared and the emulation
            // starts again.
            Activate();
        }

        #endregion

        public string StepName
        {
            get
            {
                return _stepName;
            }
            private set
            {
                _stepName = value;
                OnPropertyChanged(() => StepName);
            }
        }
    }
}
