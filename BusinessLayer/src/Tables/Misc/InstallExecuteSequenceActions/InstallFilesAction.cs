/*
 * Single shared descriptor of the InstallFiles install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class InstallFilesAction : InstallExecuteSequenceActionBase
    {
        private static readonly InstallFilesAction instance = new InstallFilesAction();

        private InstallFilesAction()
        {
            Name = "InstallFiles";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static InstallFilesAction Instance => instance;
    }
}
