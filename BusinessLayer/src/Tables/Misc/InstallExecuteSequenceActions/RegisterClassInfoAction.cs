/*
 * Single shared descriptor of the RegisterClassInfo install action; its private constructor sets
 * the name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterClassInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterClassInfoAction instance = new RegisterClassInfoAction();

        private RegisterClassInfoAction()
        {
            Name = "RegisterClassInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterClassInfoAction Instance => instance;
    }
}
