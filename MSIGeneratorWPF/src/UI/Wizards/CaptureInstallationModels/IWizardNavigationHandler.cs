/*
 * MoveNext receives the next step as an Action; window closing is handled separately.
 */
using System;

namespace MSIGeneratorWPF.UI.Wizards.CaptureInstallationModels
{
    interface IWizardNavigationHandler
    {
        void MoveNext(Action nextStepAction);
        void HandleWindowClosing();
    }
}
