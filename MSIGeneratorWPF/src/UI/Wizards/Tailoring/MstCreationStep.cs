/*
 * Wizard step view model for choosing where the generated transform (.mst) is saved; it keeps no
 * copies of its own and reads and writes its values straight through the shared
 * TailoringWizardContext. Activating the step marks the context as ready to finalize. The
 * save-file command passes the chosen path through MstPath, so the change is logged and bound
 * views are notified.
 */
using BusinessLayer.Common.Messaging;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using VALVINEX.Common.UI.Core;
using Microsoft.Win32;
using VALVINEX.Common.Logging;
using System;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    internal class MstCreationStep : GeneratorWizardStepViewModelBase, IActivateable
    {
        private readonly TailoringWizardContext _context;

        public MstCreationStep(TailoringWizardContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            _context = context;
        }

        public override string DisplayName => Messages.GetText("Tailor_Step4Name");

        public override string StepHeader => Messages.GetText("Tailor_Step4Header");

        /// <summary>
        /// Entering this step sets CanBeFinalyzed, which CanFinalyze on the context reads. It then
        /// raises the wizard-parameter update and a change notification named Activate.
        /// </summary>
        public void Activate()
        {
            _context.CanBeFinalyzed = true;
            OnUpdateWizardParams();
            OnPropertyChanged("Activate");
        }

        private System.Windows.Input.ICommand selectMstCommand;
        public System.Windows.Input.ICommand SelectMstCommand => selectMstCommand ?? (selectMstCommand = new BaseCommand(SelectMstExecute));

        public bool IsEditorStartNeeded
        {
            get { return _context.IsEditorStartNeeded; }
            set
            {
                _context.IsEditorStartNeeded = value;
                OnPropertyChanged(() => IsEditorStartNeeded);
            }
        }

        public string MstPath
        {
            get { return _context.MstFilePath; }
            set
            {
                Logger.Log(LogLevel.Info, "[UserAction] Setting MstPath property " + value + "  old:" + _context?.MstFilePath);
                _context.MstFilePath = value;
                OnPropertyChanged(() => MstPath);
            }
        }

        /// <summary>
        /// ShowDialog's result is ignored; a cancelled dialog leaves FileNames empty, so the early
        /// return keeps the current MstPath. A confirmed choice goes through the MstPath setter
        /// rather than straight to the context.
        /// </summary>
        private void SelectMstExecute(object args)
        {
            var saveFileDialog = new SaveFileDialog
            {
                Title = Messages.GetText("TailoringSaveAsWindowText"),
                DereferenceLinks = false,
                CheckPathExists = true,
                CheckFileExists = false,
                Filter = "Windows Installer Transform (*.mst)|*.mst",
                ValidateNames = true
            };
            saveFileDialog.ShowDialog();

            if (saveFileDialog.FileNames == null || saveFileDialog.FileNames.Length == 0)
            {
                return;
            }

            MstPath = saveFileDialog.FileNames[0];
        }

    }
}
