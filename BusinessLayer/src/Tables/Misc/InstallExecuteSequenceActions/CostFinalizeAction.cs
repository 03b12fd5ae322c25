/*
 * Single shared descriptor of the CostFinalize action, reached through Instace; its private
 * constructor sets the name and looks up the neighbouring actions.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class CostFinalizeAction : InstallExecuteSequenceActionBase
    {
        private static readonly CostFinalizeAction instance = new CostFinalizeAction();

        private CostFinalizeAction()
        {
            Name = "CostFinalize";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static CostFinalizeAction Instace => instance;
    }
}
