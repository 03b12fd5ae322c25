/*
 * Single shared descriptor of the WriteEnvironmentStrings install action, created once on first
 * use; its private constructor sets the name and looks up the actions before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class WriteEnvironmentStringsAction : InstallExecuteSequenceActionBase
    {
        private static readonly WriteEnvironmentStringsAction instance = new WriteEnvironmentStringsAction();

        private WriteEnvironmentStringsAction()
        {
            Name = "WriteEnvironmentStrings";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static WriteEnvironmentStringsAction Instance => instance;
    }
}
