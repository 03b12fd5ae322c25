/*
 * Single shared descriptor of the WriteRegistryValues install action; its private constructor sets
 * the name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class WriteRegistryValuesAction : InstallExecuteSequenceActionBase
    {
        private static readonly WriteRegistryValuesAction instance = new WriteRegistryValuesAction();

        private WriteRegistryValuesAction()
        {
            Name = "WriteRegistryValues";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static WriteRegistryValuesAction Instance => instance;
    }
}
