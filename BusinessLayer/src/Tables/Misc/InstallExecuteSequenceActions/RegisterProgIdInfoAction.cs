/*
 * Single shared descriptor of the RegisterProgIdInfo install action; its private constructor sets
 * the name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterProgIdInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterProgIdInfoAction instance = new RegisterProgIdInfoAction();

        private RegisterProgIdInfoAction()
        {
            Name = "RegisterProgIdInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterProgIdInfoAction Instance => instance;
    }
}
