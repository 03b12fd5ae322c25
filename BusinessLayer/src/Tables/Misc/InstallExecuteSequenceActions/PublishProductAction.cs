/*
 * Single shared descriptor of the PublishProduct install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class PublishProductAction : InstallExecuteSequenceActionBase
    {
        private static readonly PublishProductAction instance = new PublishProductAction();

        private PublishProductAction()
        {
            Name = "PublishProduct";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static PublishProductAction Instance => instance;
    }
}
