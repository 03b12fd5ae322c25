/*
 * Single shared descriptor of the RegisterExtensionInfo install action; its private constructor
 * sets the name and looks up the actions ordered before and after it in sequence.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterExtensionInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterExtensionInfoAction instance = new RegisterExtensionInfoAction();

        private RegisterExtensionInfoAction()
        {
            Name = "RegisterExtensionInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterExtensionInfoAction Instance => instance;
    }
}
