/*
 * Single shared descriptor of the RemoveODBC install action; its private constructor sets the name
 * and looks up the neighbouring actions before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveODBCAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveODBCAction instance = new RemoveODBCAction();

        private RemoveODBCAction()
        {
            Name = "RemoveODBC";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveODBCAction Instance => instance;
    }
}
