/*
 * Single shared descriptor of the UnregisterTypeLibraries install action; its private constructor
 * sets the name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterTypeLibraries : InstallExecuteSequenceActionBase
    {
        private static readonly UnregisterTypeLibraries instance = new UnregisterTypeLibraries();

        private UnregisterTypeLibraries()
        {
            Name = "UnregisterTypeLibraries";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static UnregisterTypeLibraries Instance => instance;
    }
}
