/*
 * Single shared descriptor of the RegisterMIMEInfo install action; its private constructor sets
 * the name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterMIMEInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterMIMEInfoAction instance = new RegisterMIMEInfoAction();

        private RegisterMIMEInfoAction()
        {
            Name = "RegisterMIMEInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterMIMEInfoAction Instance => instance;
    }
}
