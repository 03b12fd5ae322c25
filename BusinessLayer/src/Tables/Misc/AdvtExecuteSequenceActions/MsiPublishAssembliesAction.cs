/*
 * Single shared descriptor of the MsiPublishAssemblies action in the AdvtExecuteSequence group;
 * its constructor sets the name and looks up the actions before and after it.
 */
namespace BusinessLayer.Tables.Misc.AdvtExecuteSequenceActions
{
    public class MsiPublishAssembliesAction : AdvtExecuteSequenceActionBase
    {
        private static readonly MsiPublishAssembliesAction instance = new MsiPublishAssembliesAction();

        private MsiPublishAssembliesAction()
        {
            Name = "MsiPublishAssemblies";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static MsiPublishAssembliesAction Instance => instance;
    }
}
