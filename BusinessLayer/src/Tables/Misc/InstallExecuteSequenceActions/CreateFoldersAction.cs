/*
 * Single shared descriptor of the CreateFolders install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class CreateFoldersAction : InstallExecuteSequenceActionBase
    {
        private static readonly CreateFoldersAction instance = new CreateFoldersAction();

        private CreateFoldersAction()
        {
            Name = "CreateFolders";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static CreateFoldersAction Instance => instance;
    }
}
