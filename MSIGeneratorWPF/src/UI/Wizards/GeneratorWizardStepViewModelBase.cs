/*
 * Base for the generator wizard's steps. It supplies localized captions for the Cancel, Back, Next
 * and Finish buttons, and it lets a step stop the wizard from moving forward.
 */
using BusinessLayer.Common.Messaging;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace MSIGeneratorWPF.UI.Wizards
{
    class GeneratorWizardStepViewModelBase : WizardStepViewModelBase
    {
        /// <summary>
        /// Returns false here. A step overrides it to block going forward, and TailoringWizard
        /// checks it before each forward move.
        /// </summary>
        public virtual bool IsNextStepBlocked
        {
            get { return false; }
        }

        public override string CancelBtnContent
        {
            get
            {
                return Messages.GetText("WizardCancelBtn"); 
            }
        }

        public override string BackBtnContent
        {
            get
            {
                return Messages.GetText("WizardBackBtn");
            }
        }

        public override string NextBtnContent
        {
            get { return Messages.GetText("WizardNextBtn"); }
        }
        
        public override string FinishBtnContent
        {
            get { return Messages.GetText("WizardFinishBtn"); }
        }
    }
}
