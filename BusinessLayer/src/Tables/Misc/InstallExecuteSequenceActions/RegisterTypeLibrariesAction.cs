/*
 * Single shared descriptor of the RegisterTypeLibraries install action; its private constructor
 * sets the name and looks up the actions ordered before and after it in sequence.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterTypeLibrariesAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterTypeLibrariesAction instance = new RegisterTypeLibrariesAction();

        private RegisterTypeLibrariesAction()
        {
            Name = "RegisterTypeLibraries";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterTypeLibrariesAction Instance => instance;
    }
}
