/*
 * First tailoring wizard step: it picks the source installer database, an optional transform
 * already applied to it, the ignore-launch-condition flag and extra command-line properties. Each
 * value is stored on the shared TailoringWizardContext, so later steps read what the user set
 * here; the step counts as valid once an MSI path exists. Setting MsiPath also makes the context
 * derive a default MstFilePath next to the MSI. The file dialogs and the clear command send their
 * results through the property setters, which log the change and notify bindings.
 */
using BusinessLayer.Common.Messaging;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using VALVINEX.Common.UI.Core;
using Microsoft.Win32;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    internal class SelectMsiStep : GeneratorWizardStepViewModelBase, IActivateable
    {
        private readonly TailoringWizardContext _context;
        /// <summary>
        /// Guards Activate so its WantsNextStep call happens at most once per step instance, not on
        /// every return to this step.
        /// </summary>
        private bool isAlreadyActivated = false;

        public SelectMsiStep(TailoringWizardContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            _context = context;
        }

        public override string DisplayName => Messages.GetText("Tailor_Step1Name");

        public override string StepHeader => Messages.GetText("TailoringStep1Heading");

        public override bool IsValid => !string.IsNullOrEmpty(MsiPath);

        public string MsiPath
        {
            get { return _context.MsiFilePath; }
            set
            {
                Logger.Log(LogLevel.Info, "[UserAction] Setting MsiPath property " + value + "  old:" + _context?.MsiFilePath);
                _context.MsiFilePath = value;
                OnPropertyChanged(() => MsiPath);
            }
        }

        public string AppliedMstPath
        {
            get { return _context.AppliedMstFilePath; }
            set
            {
                Logger.Log(LogLevel.Info, "[UserAction] Setting AppliedMstPath property " + value + "  old:" + _context?.AppliedMstFilePath);
                _context.AppliedMstFilePath = value;
                OnPropertyChanged(() => AppliedMstPath);
            }
        }

        public bool IsIgnoreLaunchCondition
        {
            get { return _context.IsIgnoreLaunchCondition; }
            set
            {
                _context.IsIgnoreLaunchCondition = value;
                OnPropertyChanged(() => IsIgnoreLaunchCondition);
            }
        }

        private string msiParamsString;
        /// <summary>
        /// The raw text is kept for display, while the parsed form replaces MSIParams on the
        /// context. Tokens are split on spaces and tabs, then on the first '=' only. A token
        /// without '=' maps to null, and a repeated name keeps its first value. Example: "A=1 B
        /// C=x=y A=2" gives A→"1", B→null, C→"x=y". Adjacent separators yield an empty token that
        /// becomes its own key.
        /// </summary>
        public string MSIParamsString
        {
            get { return msiParamsString; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _context.MSIParams = new Dictionary<string, string>();
                }
                else
                {
                    var parameters = value
                        .Split(new[] { ' ', '\t' })
                        .Select(a => a.Split(new[] { '=' },2))
                        .GroupBy(a => a[0], a => { return a.Length != 2 ? null : a[1]; })
                        .ToDictionary(g => g.Key, g => g.FirstOrDefault());
                    _context.MSIParams = parameters;
                }
                msiParamsString = value;
                OnPropertyChanged(() => MSIParamsString);
            }
        }

        private System.Windows.Input.ICommand selectMsiCommand;
        public System.Windows.Input.ICommand SelectMsiCommand => selectMsiCommand ?? (selectMsiCommand = new BaseCommand(SelectMsiExecute));
        
        private System.Windows.Input.ICommand selectMstCommand;
        public System.Windows.Input.ICommand SelectMstCommand => selectMstCommand ?? (selectMstCommand = new BaseCommand(SelectMstExecute));

        /// <summary>
        /// Same dialog rules as the MSI picker but for existing .mst files; the chosen file becomes
        /// AppliedMstPath, and cancelling keeps the current one.
        /// </summary>
        private void SelectMstExecute(object args)
        {
            var openFileDialog = new OpenFileDialog
            {
                Multiselect = false,
                Title = Messages.GetText("Tailor_SelectFileText"),
                DereferenceLinks = false,
                CheckPathExists = true,
                CheckFileExists = true,
                Filter = "Windows Installer transform (*.mst)|*.mst",
                ValidateNames = true
            };
            openFileDialog.ShowDialog();

            if (openFileDialog.FileNames != null && openFileDialog.FileNames.Any())
            {
                AppliedMstPath = openFileDialog.FileNames[0];
            }
        }

        private System.Windows.Input.ICommand clearMstCommand;
        public System.Windows.Input.ICommand ClearMstCommand => clearMstCommand ?? (clearMstCommand = new BaseCommand(ClearMstExecute));

        private void ClearMstExecute(object args)
        {
            // Null clears the applied transform; the setter still logs the change and notifies
            // bindings.
            AppliedMstPath = null;
        }

        /// <summary>
        /// Only on the first call, and only when the step is already valid because the context
        /// holds an MSI path, does it call WantsNextStep; later calls do nothing.
        /// </summary>
        public void Activate()
        {
            if (isAlreadyActivated)
            {
                return;
            }

            isAlreadyActivated = true;
            if (IsValid)
            {
                this.WantsNextStep();
            }
        }

        /// <summary>
        /// Only existing .msi files can be picked, and a cancelled dialog leaves FileNames empty
        /// and MsiPath unchanged. Otherwise the setter also resets the context's MstFilePath to a
        /// sibling .mst.
        /// </summary>
        private void SelectMsiExecute(object args)
        {
            var openFileDialog = new OpenFileDialog
            {
                Multiselect = false,
                Title = Messages.GetText("Tailor_SelectFileText"),
                DereferenceLinks = false,
                CheckPathExists = true,
                CheckFileExists = true,
                Filter = "Windows Installer database (*.msi)|*.msi",
                ValidateNames = true
            };
            openFileDialog.ShowDialog();

            if (openFileDialog.FileNames == null || openFileDialog.FileNames.Length == 0)
            {
                return;
            }

            MsiPath = openFileDialog.FileNames[0];
        }
    }
}
