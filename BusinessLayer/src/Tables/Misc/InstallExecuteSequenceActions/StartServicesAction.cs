/*
 * Single shared descriptor of the StartServices install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class StartServicesAction : InstallExecuteSequenceActionBase
    {
        private static readonly StartServicesAction instance = new StartServicesAction();

        private StartServicesAction()
        {
            Name = "StartServices";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static StartServicesAction Instance => instance;
    }
}
