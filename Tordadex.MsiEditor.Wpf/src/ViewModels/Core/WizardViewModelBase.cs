/*
 * Runs a multi-step wizard whose steps a subclass supplies through CreateSteps. The steps are
 * built lazily on the first read of Steps or CurrentStep, wired to this wizard's navigation and
 * refresh, and the first one becomes current. The commands' CanExecute checks read IsBusy, the
 * current step's flags and its position in Steps. UpdateWizardParams re-raises IsLastStep,
 * recomputes CanFinishCommandBeExecuted and asks WPF to re-query commands whenever the current
 * step changes or a step raises UpdateWizardParams. Finish and Cancel both end by raising
 * RequestClose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Core
{
    /// <summary>
    /// A wizard shown by WizardWindowCore: its steps (CreateSteps), the step list, the current step,
    /// the Back/Next/Finish/Cancel commands and a busy state with a progress message.
    /// </summary>
    public abstract class WizardViewModelBase : ViewModelBase, IRequestCloseViewModel
    {
        private List<IWizardStepViewModel> steps;
        private IWizardStepViewModel currentStep;
        private bool isBusy;
        private string progressMessage;
        /// <summary>
        /// Starts true, so the progress cancel button shows until SetIsVisibleCancelAtProgress
        /// hides it.
        /// </summary>
        private bool isVisibleCancelAtProgress = true;
        private Action cancelProgressAction;
        /// <summary>
        /// A bindable copy of the Finish condition, recomputed only in UpdateWizardParams.
        /// </summary>
        private bool canFinishCommandBeExecuted;
        private string wizardWindowTitle;

        public event EventHandler RequestClose;

        protected WizardViewModelBase() : this(false)
        {
        }

        protected WizardViewModelBase(bool isBusy)
        {
            // The field is written directly because nothing is bound yet, so no change
            // notification is needed.
            this.isBusy = isBusy;
            // Next needs a valid current step that is not the last one. Because Steps is read
            // here, the first CanExecute query builds the steps if nothing has done so yet.
            NextCommand = new Command(o => MoveToNextPage(), o => !IsBusy && CurrentStep != null && CurrentStep.IsValid && !IsLastStep);
            BackCommand = new Command(o => MoveToPrevPage(), o => !IsBusy && CurrentStep != null && CurrentStep.CanGoBack && Steps.IndexOf(CurrentStep) > 0);
            FinishCommand = new Command(o => FinalizeWizard(), o => !IsBusy && CanFinalizeWizard);
            // Cancel ignores IsBusy, so it is allowed during work unless the current step forbids
            // it.
            CancelCommand = new Command(o => CancelWizard(), o => CurrentStep == null || CurrentStep.CanCancel);
            // Does nothing until an action has been set through SetCancelProgressAction.
            CancelProgressCommand = new Command(o => cancelProgressAction?.Invoke());
        }

        public string WizardWindowTitle
        {
            get { return wizardWindowTitle; }
            set { wizardWindowTitle = value; OnPropertyChanged(nameof(WizardWindowTitle)); }
        }

        public List<IWizardStepViewModel> Steps
        {
            get
            {
                if (steps == null)
                {
                    // CreateSteps runs only once, since the list is cached. An empty result leaves
                    // CurrentStep null.
                    steps = CreateSteps().ToList();
                    // StepsInfo must exist before CurrentStep is set below, because the
                    // CurrentStep setter loops over it.
                    StepsInfo = new ObservableCollection<WizardStepViemModelInfo>(steps.Select(s => new WizardStepViemModelInfo(s)));
                    foreach (var step in steps)
                    {
                        step.UpdateWizardParams += (s, e) => UpdateWizardParams();
                        // Only steps derived from WizardStepViewModelBase can ask the wizard to
                        // move on their own.
                        if (step is WizardStepViewModelBase own)
                        {
                            own.NextStepRequested += (s, e) => MoveToNextPage();
                            own.PrevStepRequested += (s, e) => MoveToPrevPage();
                        }
                    }
                    // The steps field is already set at this point, so the setter's reads of Steps
                    // do not build the list a second time.
                    CurrentStep = steps.FirstOrDefault();
                }
                return steps;
            }
        }

        public ObservableCollection<WizardStepViemModelInfo> StepsInfo { get; private set; }

        public IWizardStepViewModel CurrentStep
        {
            get { if (steps == null) { _ = Steps; } return currentStep; }
            private set
            {
                currentStep = value;
                foreach (var info in StepsInfo)
                {
                    info.Current = info.Step == value;
                    // Marks every step before the current one as done. For example, with the
                    // current step at index 2, steps 0 and 1 are Done. A null value has index -1,
                    // so no step is Done.
                    info.Done = Steps.IndexOf(info.Step) < Steps.IndexOf(value);
                }
                OnPropertyChanged(nameof(CurrentStep));
                OnPropertyChanged(nameof(CurrentScenarioHeader));
                UpdateWizardParams();
            }
        }

        public virtual string CurrentScenarioHeader => CurrentStep?.StepHeader ?? string.Empty;

        /// <summary>
        /// With 4 steps, this is true only at index 3.
        /// </summary>
        public bool IsLastStep => CurrentStep != null && Steps.IndexOf(CurrentStep) == Steps.Count - 1;

        public bool IsBusy => isBusy;

        public string ProgressMessage => progressMessage;

        public bool IsVisibleCancelAtProgress => isVisibleCancelAtProgress;

        public bool CanFinishCommandBeExecuted
        {
            get { return canFinishCommandBeExecuted; }
            set { canFinishCommandBeExecuted = value; OnPropertyChanged(nameof(CanFinishCommandBeExecuted)); }
        }

        public ICommand NextCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand FinishCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand CancelProgressCommand { get; }

        /// <summary>What Finish does before the wizard closes.</summary>
        public virtual Action DoOnFinalize => null;

        /// <summary>Finish is possible on the last step when every step is valid.</summary>
        protected virtual bool CanFinalizeWizard => IsLastStep && Steps.All(s => s.IsValid);

        protected abstract IEnumerable<IWizardStepViewModel> CreateSteps();

        protected virtual void MoveToNextPage()
        {
            // If CurrentStep is null, its index is -1, so a non-empty wizard moves to Steps[0].
            var index = Steps.IndexOf(CurrentStep);
            if (index < Steps.Count - 1)
                CurrentStep = Steps[index + 1];
        }

        protected virtual void MoveToPrevPage()
        {
            var index = Steps.IndexOf(CurrentStep);
            // Walks back over previous steps whose SkipOnBack returns true, but never past step 1,
            // so step 0 is always reachable. For example, at index 3 with step 2 skipping and step
            // 1 not, the loop stops at index 2 and step 1 becomes current. If steps 2 and 1 both
            // skip, step 0 becomes current. MoveToNextPage does not consult SkipOnBack.
            while (index > 1 && (Steps[index - 1] as WizardStepViewModelBase)?.SkipOnBack?.Invoke() == true)
                index--;
            if (index > 0)
                CurrentStep = Steps[index - 1];
        }

        protected virtual void FinalizeWizard()
        {
            // If DoOnFinalize throws, Close is not reached and the window stays open.
            DoOnFinalize?.Invoke();
            Close();
        }

        protected virtual void CancelWizard()
        {
            Close();
        }

        protected void Close()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        public void SetIsBusyValue(bool value)
        {
            isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
        }

        public void SetProgressMessage(string message)
        {
            progressMessage = message;
            OnPropertyChanged(nameof(ProgressMessage));
        }

        public void SetIsVisibleCancelAtProgress(bool value)
        {
            isVisibleCancelAtProgress = value;
            OnPropertyChanged(nameof(IsVisibleCancelAtProgress));
        }

        public void SetCancelProgressAction(Action action)
        {
            cancelProgressAction = action;
        }

        private void UpdateWizardParams()
        {
            OnPropertyChanged(nameof(IsLastStep));
            // Recomputed after IsLastStep is raised, so bindings to both reflect the same current
            // step.
            CanFinishCommandBeExecuted = !IsBusy && CanFinalizeWizard;
            // Makes WPF's CommandManager raise RequerySuggested, so commands listening to it
            // re-check CanExecute.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
