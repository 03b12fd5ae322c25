/*
 * Single shared descriptor of the InstallODBC install action; its private constructor sets the
 * name and looks up the neighbouring actions before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class InstallODBCAction : InstallExecuteSequenceActionBase
    {
        private static readonly InstallODBCAction instance = new InstallODBCAction();

        private InstallODBCAction()
        {
            Name = "InstallODBC";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static InstallODBCAction Instance => instance;
    }
}
