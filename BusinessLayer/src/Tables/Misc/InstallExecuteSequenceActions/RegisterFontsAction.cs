/*
 * Single shared descriptor of the RegisterFonts install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterFontsAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterFontsAction instance = new RegisterFontsAction();

        private RegisterFontsAction()
        {
            Name = "RegisterFonts";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterFontsAction Instance => instance;
    }
}
