/*
 * Single shared descriptor of the RemoveRegistryValues install action; its private constructor
 * sets the name and looks up the actions ordered before and after it in sequence.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveRegistryValuesAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveRegistryValuesAction instance = new RemoveRegistryValuesAction();

        private RemoveRegistryValuesAction()
        {
            Name = "RemoveRegistryValues";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveRegistryValuesAction Instance => instance;
    }
}
