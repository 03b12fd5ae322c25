/*
 * Single shared descriptor of the RemoveIniValues install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveIniValuesAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveIniValuesAction instance = new RemoveIniValuesAction();

        private RemoveIniValuesAction()
        {
            Name = "RemoveIniValues";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveIniValuesAction Instance => instance;
    }
}
