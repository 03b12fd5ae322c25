/*
 * Single shared descriptor of the RemoveFiles install action; its private constructor sets the
 * name and looks up the neighbouring actions before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveFilesAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveFilesAction instance = new RemoveFilesAction();

        private RemoveFilesAction()
        {
            Name = "RemoveFiles";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveFilesAction Instance => instance;
    }
}
