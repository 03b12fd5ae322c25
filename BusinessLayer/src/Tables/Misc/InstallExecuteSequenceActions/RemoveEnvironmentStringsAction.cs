/*
 * Single shared descriptor of the RemoveEnvironmentStrings install action, created once on first
 * use; its private constructor sets the name and looks up the actions before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveEnvironmentStringsAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveEnvironmentStringsAction instance = new RemoveEnvironmentStringsAction();

        private RemoveEnvironmentStringsAction()
        {
            Name = "RemoveEnvironmentStrings";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveEnvironmentStringsAction Instance => instance;
    }
}
