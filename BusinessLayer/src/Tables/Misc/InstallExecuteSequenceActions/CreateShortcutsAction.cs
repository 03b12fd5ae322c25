/*
 * Single shared descriptor of the CreateShortcuts install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class CreateShortcutsAction : InstallExecuteSequenceActionBase
    {
        private static readonly CreateShortcutsAction instance = new CreateShortcutsAction();

        private CreateShortcutsAction()
        {
            Name = "CreateShortcuts";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static CreateShortcutsAction Instance => instance;
    }
}
