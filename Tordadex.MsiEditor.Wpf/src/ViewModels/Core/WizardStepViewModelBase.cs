using System;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Core
{
    public interface IWizardStepViewModel
    {
        string DisplayName { get; }
        string StepHeader { get; }
        bool IsValid { get; }
        bool CanGoBack { get; }
        bool CanCancel { get; }
        string CancelBtnContent { get; }
        string BackBtnContent { get; }
        string NextBtnContent { get; }
        string FinishBtnContent { get; }

        /// <summary>Raised when the step changed what the wizard's buttons depend on.</summary>
        event EventHandler UpdateWizardParams;
    }

    /// <summary>
    /// Base of the wizard steps (the editor's and the generator's tailoring wizard).
    /// </summary>
    public class WizardStepViewModelBase : ViewModelBase, IWizardStepViewModel
    {
        private bool canGoBack = true;
        private bool canCancel = true;

        public event EventHandler UpdateWizardParams;

        /// <summary>Raised when the step moves the wizard on (WantsNextStep) or back (WantsPrevStep) itself.</summary>
        public event EventHandler NextStepRequested;

        public event EventHandler PrevStepRequested;

        /// <summary>When it answers true, Back from a later step passes over this step.</summary>
        public Func<bool> SkipOnBack { get; set; }

        public virtual string DisplayName => GetType().Name;

        public virtual string StepHeader => DisplayName;

        public virtual bool IsValid => true;

        public bool CanGoBack
        {
            get { return canGoBack; }
            set { canGoBack = value; OnPropertyChanged(nameof(CanGoBack)); OnUpdateWizardParams(); }
        }

        public bool CanCancel
        {
            get { return canCancel; }
            set { canCancel = value; OnPropertyChanged(nameof(CanCancel)); OnUpdateWizardParams(); }
        }

        public virtual string CancelBtnContent => "Cancel";

        public virtual string BackBtnContent => "< Back";

        public virtual string NextBtnContent => "Next >";

        public virtual string FinishBtnContent => "Finish";

        protected void WantsNextStep()
        {
            NextStepRequested?.Invoke(this, EventArgs.Empty);
        }

        protected void WantsPrevStep()
        {
            PrevStepRequested?.Invoke(this, EventArgs.Empty);
        }

        protected void OnUpdateWizardParams()
        {
            UpdateWizardParams?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            // IsValid is read by the wizard's Next/Finish buttons: any change of the step re-checks them.
            if (propertyName != nameof(CanGoBack) && propertyName != nameof(CanCancel))
                UpdateWizardParams?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// State shared by the steps of one wizard.
    /// </summary>
    public class WizardBaseContext : ViewModelBase
    {
    }
}
