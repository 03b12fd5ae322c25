/*
 * Single shared descriptor of the UnregisterClassInfo install action; its private constructor sets
 * the name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterClassInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly UnregisterClassInfoAction instance = new UnregisterClassInfoAction();

        private UnregisterClassInfoAction()
        {
            Name = "UnregisterClassInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static UnregisterClassInfoAction Instance => instance;
    }
}
