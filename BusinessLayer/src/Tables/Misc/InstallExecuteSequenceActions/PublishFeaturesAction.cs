/*
 * Single shared descriptor of the PublishFeatures install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class PublishFeaturesAction : InstallExecuteSequenceActionBase
    {
        private static readonly PublishFeaturesAction instance = new PublishFeaturesAction();

        private PublishFeaturesAction()
        {
            Name = "PublishFeatures";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static PublishFeaturesAction Instance => instance;
    }
}
