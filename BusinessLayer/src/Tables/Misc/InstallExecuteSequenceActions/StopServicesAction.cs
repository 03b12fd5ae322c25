/*
 * Single shared descriptor of the StopServices install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class StopServicesAction : InstallExecuteSequenceActionBase
    {
        private static readonly StopServicesAction instance = new StopServicesAction();

        private StopServicesAction()
        {
            Name = "StopServices";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static StopServicesAction Instance => instance;
    }
}
