/*
 * Single shared descriptor of the InstallServices install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class InstallServicesAction : InstallExecuteSequenceActionBase
    {
        private static readonly InstallServicesAction instance = new InstallServicesAction();

        private InstallServicesAction()
        {
            Name = "InstallServices";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static InstallServicesAction Instance => instance;
    }
}
