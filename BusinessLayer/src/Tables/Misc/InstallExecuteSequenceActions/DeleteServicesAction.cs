/*
 * Single shared descriptor of the DeleteServices install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class DeleteServicesAction : InstallExecuteSequenceActionBase
    {
        private static readonly DeleteServicesAction instance = new DeleteServicesAction();

        private DeleteServicesAction()
        {
            Name = "DeleteServices";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static DeleteServicesAction Instance => instance;
    }
}
