/*
 * Single shared descriptor of the UnregisterFonts install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterFontsAction : InstallExecuteSequenceActionBase
    {
        private static readonly UnregisterFontsAction instance = new UnregisterFontsAction();

        private UnregisterFontsAction()
        {
            Name = "UnregisterFonts";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static UnregisterFontsAction Instance => instance;
    }
}
