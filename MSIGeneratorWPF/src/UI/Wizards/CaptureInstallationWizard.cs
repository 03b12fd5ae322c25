using System;
using System.Collections.Generic;
using MSIGeneratorWPF.BAL.Wrappers;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace MSIGeneratorWPF.UI.Wizards
{
    /// <summary>
    /// Capture of an installation step by step: the installer to run is chosen here; Finish starts the capture as
    /// the start screen's snapshot command does (packaging method, first snapshot) and hands the installer to the
    /// WaitingForUserAction window that follows the first snapshot, which installs, captures and builds the project.
    /// </summary>
    class CaptureInstallationWizard : WizardViewModelBase
    {
        private readonly CaptureInstallationStep step = new CaptureInstallationStep();

        public CaptureInstallationWizard() : base(false)
        {
            WizardWindowTitle = "Capture an installation";
        }

        public override Action DoOnFinalize => StartCapture;

        protected override IEnumerable<IWizardStepViewModel> CreateSteps()
        {
            return new List<IWizardStepViewModel> { step };
        }

        private void StartCapture()
        {
            (Pools.GetWrapper(FormName.SelectMode) as SelectModeWrapper)?.SnapshotCommand.Execute(null);
            if (Pools.GetWrapper(FormName.WaitingForUserAction) is WaitingForUserActionWrapper capture)
            {
                capture.InstallationFile = step.InstallationFile;
            }
        }
    }

    /// <summary>
    /// The installer of the step-by-step capture.
    /// </summary>
    class CaptureInstallationStep : GeneratorWizardStepViewModelBase
    {
        private string installationFile;

        public override string StepHeader => "Choose the installer to capture";

        public override bool IsValid => System.IO.File.Exists(installationFile);

        public string InstallationFile
        {
            get { return installationFile; }
            set
            {
                installationFile = value;
                OnPropertyChanged(nameof(InstallationFile));
            }
        }
    }
}
