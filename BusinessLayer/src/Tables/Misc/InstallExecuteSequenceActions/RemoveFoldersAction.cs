/*
 * Single shared descriptor of the RemoveFolders install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveFoldersAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveFoldersAction instance = new RemoveFoldersAction();

        private RemoveFoldersAction()
        {
            Name = "RemoveFolders";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveFoldersAction Instance => instance;
    }
}
