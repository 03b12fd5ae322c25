/*
 * Drives the four-step tailoring wizard: select an MSI, emulate its installation, review captured
 * changes, then create an MST. All steps share one lazily created context that holds the paths,
 * properties, features and directories. Forward moves respect the current step's block flag, and
 * going back from the captured-changes step asks for confirmation. Finishing asks before
 * overwriting an existing MST. The finalize action then builds the transform from the context and,
 * if the context requests it, opens the result in an editor.
 */
using BusinessLayer.Common.Messaging;
using BusinessLayer.ExternalTools;
using BusinessLayer.Tailoring;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using MSIGeneratorWPF.UI.Wizards.Tailoring;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using System;
using System.Collections.Generic;
using ZetaLongPaths;

namespace MSIGeneratorWPF.UI.Wizards
{
    class TailoringWizard : WizardViewModelBase
    {
        /// <summary>
        /// The finally block in CompleteTailoringAsync reads this field directly. By then, reading
        /// Context for the build call has already created it.
        /// </summary>
        private TailoringWizardContext context;

        public TailoringWizard() : base(false)
        {
            WizardWindowTitle = Messages.GetText("TailoringWizardWindowTitle");
            // Starts idle. CompleteTailoringAsync turns the busy state on only for the build.
            SetIsBusyValue(false);            
        }

        public TailoringWizardContext Context
        {
            get { return context ?? (context = new TailoringWizardContext()); }
        }

        public override Action DoOnFinalize
        {
            get
            {
                // Despite the name, the method calls the builder directly and awaits nothing.
                return CompleteTailoringAsync;
            }
        }

        protected override void FinalizeWizard()
        {
            // Only an existing MST target triggers a prompt. Any answer other than Yes returns
            // without running the base finalize.
            if (ZlpIOHelper.FileExists(Context.MstFilePath))
            {
                if (ValvinexMessageBox.Show(Messages.GetText("WizardCloseConfirmationTitle"), new ZlpFileInfo(Context.MstFilePath).Name +
                    " " + Messages.GetText("WizardMstFileAlreadyExistsConfirmationMessage"), ValvinexMessageBoxButtons.YesNo) !=
                    ValvinexMessageBoxResult.Yes)
                {
                    return;
                }
            }

            base.FinalizeWizard();
        }

        protected override void MoveToNextPage()
        {
            // The cast throws InvalidCastException if the current step does not derive from
            // GeneratorWizardStepViewModelBase. A blocked step keeps the wizard on its page
            // without any message.
            if (!((GeneratorWizardStepViewModelBase)this.CurrentStep).IsNextStepBlocked)
            {
                base.MoveToNextPage();
            }
        }

        private void CompleteTailoringAsync()
        {
            SetProgressMessage(Messages.GetText("TailoringMstCreationMessage"));
            // The user gets no cancel button here. The cancel action only clears the busy flag.
            SetIsVisibleCancelAtProgress(false);
            SetCancelProgressAction(CancelCompleteTailoring);
            SetIsBusyValue(true);

            Logger.Log(LogLevel.INFO, "[UserAction] Save tailoring result " + this.context?.MstFilePath);

            try
            {
                // Every argument comes from the shared context that the steps fill in.
                MstBuilder.BuildMstBasedOnChanges(Context.MsiFilePath, Context.MstFilePath, Context.Properties,
                    Context.Features, Context.MsiRunResults.FinalInstallLevel, Context.Directories);
            }
            catch (Exception ex)
            {
                // Build failures are logged and shown but not rethrown, so execution continues
                // into the finally block just as after a success.
                Logger.Log(LogLevel.ERROR, ex, Messages.GetText("TailoringMstBuildError"));
                ValvinexMessageBox.Show(Messages.GetText("ERROR"), Messages.GetText("TailoringMstBuildError"),
                    ValvinexMessageBoxImage.Exclamation);
            }
            finally
            {
                // Cleared in finally so the busy state ends whether or not the build succeeded.
                SetIsBusyValue(false);

                // open the MST file in editor.
                if (this.context.IsEditorStartNeeded &&
                    !MsiEditorTool.StartEditor(this.context.MstFilePath, this.context.MsiFilePath))
                {
                    ValvinexMessageBox.Show("Warning",
                                        "There is no application installed on your computer that can open package for editing.",
                                        ValvinexMessageBoxButtons.OK, ValvinexMessageBoxImage.Information);
                }
            }
        }

        private void CancelCompleteTailoring()
        {
            SetIsBusyValue(false);
        }

        protected override bool CanFinalizeWizard
        {
            get
            {
                // Reading this property also writes the result into CanFinishCommandBeExecuted,
                // keeping that flag current.
                var result = base.CanFinalizeWizard && Context.CanFinalyze();
                CanFinishCommandBeExecuted = result;
                return result;
            }
        }

        protected override IEnumerable<IWizardStepViewModel> CreateSteps()
        {
            // The list order is the page order, and each step receives the same context instance.
            return new List<IWizardStepViewModel>()
            {
                new SelectMsiStep(this.Context),
                new EmulateMsiInstalationStep(this.Context),
                new CapturedChangesStep(this.Context),
                new MstCreationStep(this.Context)
            };
        }

        public override string CurrentScenarioHeader
        {
            get
            {
                if (CurrentStep != null)
                {
                    return CurrentStep.StepHeader;
                }
                else
                {
                    // Empty text before any step is current.
                    return string.Empty;
                }
            }
        }

        protected override void MoveToPrevPage()
        {
            // Only leaving the captured-changes step asks for confirmation, and only an explicit
            // No cancels the move back.
            if (this.CurrentStep is CapturedChangesStep)
            {
                // ask user if he wants to discard captured changes and go back.
                if (ValvinexMessageBox.Show(Messages.GetText("WizardCloseConfirmationTitle"), Messages.GetText("TailoringWizardMoveBackFromCpatureChangesMessage"),
                    ValvinexMessageBoxButtons.YesNo) == ValvinexMessageBoxResult.No)
                {
                    return;
                }
            }

            base.MoveToPrevPage();
        }
    }
}
