/*
 * Single shared descriptor of the UnpublishFeatures install action; its private constructor sets
 * the name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnpublishFeaturesAction : InstallExecuteSequenceActionBase
    {
        private static readonly UnpublishFeaturesAction instance = new UnpublishFeaturesAction();

        private UnpublishFeaturesAction()
        {
            Name = "UnpublishFeatures";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static UnpublishFeaturesAction Instance => instance;
    }
}
