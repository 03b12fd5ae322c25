/*
 * Single shared descriptor of the MsiUnpublishAssemblies action in the install execute sequence
 * group; its private constructor sets the name and looks up the actions before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class MsiUnpublishAssembliesAction : InstallExecuteSequenceActionBase
    {
        private static readonly MsiUnpublishAssembliesAction instance = new MsiUnpublishAssembliesAction();

        private MsiUnpublishAssembliesAction()
        {
            Name = "MsiUnpublishAssemblies";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static MsiUnpublishAssembliesAction Instance => instance;
    }
}
