/*
 * Single shared descriptor of the RemoveShortcuts install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveShortcutsAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveShortcutsAction instance = new RemoveShortcutsAction();

        private RemoveShortcutsAction()
        {
            Name = "RemoveShortcuts";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveShortcutsAction Instance => instance;
    }
}
