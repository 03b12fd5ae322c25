/*
 * Single shared descriptor of the UnregisterExtensionInfo install action, created once on first
 * use; its private constructor sets the name and looks up the actions before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterExtensionInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly UnregisterExtensionInfoAction instance = new UnregisterExtensionInfoAction();

        private UnregisterExtensionInfoAction()
        {
            Name = "UnregisterExtensionInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static UnregisterExtensionInfoAction Instance => instance;
    }
}
