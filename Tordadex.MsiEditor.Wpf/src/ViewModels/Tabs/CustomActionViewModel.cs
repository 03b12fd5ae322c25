/*
 * Backs the custom actions tab. It lists the rows of one sequence table, chosen by the filter, and
 * builds a fresh SequenceItem list on each read. Editing passes the chosen item to
 * IntegrityCheckerLauncher.InvokeEditorStoredCode and is disabled when nothing is selected or the
 * package is read-only.
 */
using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Wpf.Models.TabsModels.CustomActionTab.CustomAction;
using VALVINEX.Common.UI.Core;
using VALVINEX.Common.Utils.IntegrityCheckSupport;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Tabs.CustomActionTab
{
    /// <summary>
    /// The custom actions tab: the rows of the chosen sequence table. Editing a custom action goes
    /// through the integrity gate (EditorLaunchTargets.EditCustomAction).
    /// </summary>
    public class CustomActionViewModel : ViewModelBase, IMainTabItemViewModel
    {
        private readonly MsiViewModel owner;
        private SequenceItemType sequenceListFilterSelected;
        private SequenceItem selectedSequenceItem;

        public CustomActionViewModel(MsiViewModel owner)
        {
            this.owner = owner;
            // A null command parameter falls back to the selected item, so a toolbar button with
            // no parameter edits the current selection.
            EditCustomActionCommand = new Command(o => IntegrityCheckerLauncher.InvokeEditorStoredCode(EditorLaunchTargets.EditCustomAction, this, new[] { o ?? SelectedSequenceItem }),
                o => SelectedSequenceItem != null && !owner.Msi.IsReadOnlyMode);
        }

        /// <summary>Edits the chosen custom action (through the integrity gate).</summary>
        public System.Windows.Input.ICommand EditCustomActionCommand { get; }

        public string Header => "Custom Actions";

        public MainTabItemType GetTabItemType() => MainTabItemType.Action;

        public SequenceItemType SequenceListFilterSelected
        {
            get { return sequenceListFilterSelected; }
            set
            {
                // SequenceItems is raised as well because its content depends on this filter.
                sequenceListFilterSelected = value;
                OnPropertyChanged(nameof(SequenceListFilterSelected));
                OnPropertyChanged(nameof(SequenceItems));
            }
        }

        /// <summary>The rows of InstallExecuteSequence, InstallUISequence or AdminExecuteSequence.</summary>
        public List<SequenceItem> SequenceItems
        {
            get
            {
                // Any filter value other than the UI and admin cases maps to
                // InstallExecuteSequence.
                var name = SequenceListFilterSelected == SequenceItemType.InstallUiSequenceItem ? "InstallUISequence"
                    : SequenceListFilterSelected == SequenceItemType.AdminExecuteSequenceItem ? "AdminExecuteSequence" : "InstallExecuteSequence";
                var table = owner.Msi.Tables[name];
                // New SequenceItem objects are created on every read, and deleted rows are
                // included. A package without the table gives an empty list.
                return table == null ? new List<SequenceItem>() : table.Rows.Select(r => new SequenceItem(r)).ToList();
            }
        }

        public SequenceItem SelectedSequenceItem
        {
            get { return selectedSequenceItem; }
            set { selectedSequenceItem = value; OnPropertyChanged(nameof(SelectedSequenceItem)); }
        }
    }
}
