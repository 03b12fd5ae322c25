namespace Tordadex.MsiEditor.Wpf.ViewModels.Core
{
    /// <summary>
    /// One line of the wizard's step list: the step's name and where the wizard stands with it.
    /// </summary>
    public class WizardStepViemModelInfo : global::VALVINEX.Common.UI.Core.ViewModelBase
    {
        private bool current;
        private bool done;
        private bool failed;

        public WizardStepViemModelInfo(IWizardStepViewModel step)
        {
            Step = step;
        }

        public IWizardStepViewModel Step { get; }

        public string DisplayName => Step.DisplayName;

        public bool Current { get { return current; } set { current = value; OnPropertyChanged(nameof(Current)); } }

        public bool Done { get { return done; } set { done = value; OnPropertyChanged(nameof(Done)); } }

        public bool Failed { get { return failed; } set { failed = value; OnPropertyChanged(nameof(Failed)); } }
    }
}
